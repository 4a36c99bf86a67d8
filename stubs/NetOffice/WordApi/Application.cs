// Stand-in for NetOffice.WordApi.Application and Options: starts Microsoft Word by its ProgID and
// forwards each member to it through COM late binding.
using NetOffice.OfficeApi.Enums;
using NetOffice.WordApi.Enums;

namespace NetOffice.WordApi;

public class Application : ComProxy
{
    /// <summary>Starts a new Word process through COM.</summary>
    public Application()
        : base(Activator.CreateInstance(
            Type.GetTypeFromProgID("Word.Application") ?? throw new InvalidOperationException("Word.Application 未注册"))!)
    {
    }

    public bool Visible
    {
        get => Com.Visible;
        set => Com.Visible = value;
    }

    public WdAlertLevel DisplayAlerts
    {
        get => (WdAlertLevel)(int)Com.DisplayAlerts;
        set => Com.DisplayAlerts = (int)value;
    }

    public MsoAutomationSecurity AutomationSecurity
    {
        get => (MsoAutomationSecurity)(int)Com.AutomationSecurity;
        set => Com.AutomationSecurity = (int)value;
    }

    public bool ScreenUpdating
    {
        get => Com.ScreenUpdating;
        set => Com.ScreenUpdating = value;
    }

    /// <summary>
    /// Each read wraps a new proxy that the Application does not track, so disposing the
    /// Application leaves it alive, unlike NetOffice, which disposes child proxies with their
    /// parent.
    /// </summary>
    public Options Options => new(Com.Options);

    public Documents Documents => new(Com.Documents);

    public void Quit() => Com.Quit();
}

public class Options : ComProxy
{
    internal Options(object comObject) : base(comObject)
    {
    }

    public bool CheckSpellingAsYouType
    {
        get => Com.CheckSpellingAsYouType;
        set => Com.CheckSpellingAsYouType = value;
    }

    public bool CheckGrammarAsYouType
    {
        get => Com.CheckGrammarAsYouType;
        set => Com.CheckGrammarAsYouType = value;
    }
}
