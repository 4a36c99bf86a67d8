// Stand-in for NetOffice.WordApi.Enums: the Word constants that the App uses, with Word's values.
namespace NetOffice.WordApi.Enums;

public enum WdAlertLevel
{
    wdAlertsNone = 0
}

/// <summary>SaveAs2 file formats; the App casts Word's format numbers (10, 17) to this type.</summary>
public enum WdSaveFormat
{
    wdFormatFilteredHTML = 10,
    wdFormatPDF = 17
}
