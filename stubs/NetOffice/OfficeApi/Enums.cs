// Stand-in for NetOffice.OfficeApi.Enums: the Office constant that the App uses, with Office's value.
namespace NetOffice.OfficeApi.Enums;

public enum MsoAutomationSecurity
{
    msoAutomationSecurityForceDisable = 3
}
