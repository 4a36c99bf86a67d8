// Stand-in for CefSharp's Cef, CefSettings and LogSeverity. No Chromium engine is started: the
// stand-in browser is WPF's own WebBrowser, which needs no global start-up, so the settings are
// accepted and not used.
namespace CefSharp;

public enum LogSeverity
{
    Warning
}

public class CefSettings
{
    public string? CachePath { get; set; }

    public string? LogFile { get; set; }

    public LogSeverity LogSeverity { get; set; }

    /// <summary>ARGB colour painted before a page draws.</summary>
    public uint BackgroundColor { get; set; }

    /// <summary>Switches for the renderer's command line, name to value.</summary>
    public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
}

public static class Cef
{
    /// <summary>Always succeeds: the stand-in has no engine to start.</summary>
    public static bool Initialize(CefSettings settings) => true;

    public static void Shutdown()
    {
    }
}
