/*
 * Strips the Zone.Identifier alternate data stream from a file before it is opened, logging the
 * listed I/O and permission errors at debug level so opening can still go ahead.
 */
using System.IO;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>
/// 从互联网下载的文件带有 Windows Mark-of-the-Web（备用数据流 ":Zone.Identifier"）。
/// Word / WPS / PowerPoint 对带该标记的文件默认以「受保护的视图」打开。
/// 打开前删除该备用流，使文档以普通视图打开。
/// </summary>
internal static class MarkOfTheWebCleaner
{
    private const string ZoneIdentifierStream = ":Zone.Identifier";

    /// <summary>删除 Mark-of-the-Web 备用数据流；文件不存在或无权限时静默忽略。</summary>
    public static void TryRemove(string path, ILogger logger)
    {
        try
        {
            // Appending the stream suffix targets that stream, not the file, so the document's
            // content stays intact.
            File.Delete(path + ZoneIdentifierStream);
        }
        catch (Exception e) when (e is FileNotFoundException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // 该备用流不一定存在，删除失败不影响后续打开
            logger.LogDebug(e, "清理 MOTW 标记失败（可忽略，将按原样打开）：{SourcePath}", path);
        }
    }
}
