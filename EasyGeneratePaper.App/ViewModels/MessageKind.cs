/*
 * Severity levels for messages, ranging from Info up to Error.
 */
namespace EasyGeneratePaper.App.ViewModels;

/// <summary>消息类型。</summary>
public enum MessageKind
{
    Info,
    Warning,
    Error,
}
