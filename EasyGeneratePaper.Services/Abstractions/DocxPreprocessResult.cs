/*
 * Carries the DOCX path that downstream code should read, and deletes a temporary preprocessed
 * copy when disposed. Dispose deletes only the separately passed temp path, never Path itself.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// DOCX 预处理结果（Path + Modified），负责清理预处理临时副本。
/// </summary>
public sealed class DocxPreprocessResult : IDisposable
{
    /// <summary>
    /// Null means there is no copy, and Dispose then deletes nothing.
    /// </summary>
    private readonly string? _tempPath;
    private readonly ILogger _logger;
    private bool _disposed;

    /// <summary>
    /// 供下游使用的 DOCX 路径：
    /// 原文不变（Modified=false）或预处理为临时文件（Modified=true）。
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// 是否已生成预处理临时副本。
    /// </summary>
    public bool Modified { get; }

    /// <summary>
    /// Internal, so only code in this assembly creates results; modified and tempPath are stored as
    /// given and are not checked against each other.
    /// </summary>
    internal DocxPreprocessResult(string path, bool modified, string? tempPath, ILogger logger)
    {
        Path = path;
        Modified = modified;
        _tempPath = tempPath;
        _logger = logger;
    }

    /// <summary>
    /// 清理预处理临时副本（不删除用户原文件）。
    /// IO 与权限错误仅记录警告；调用方应在 using 块末尾（或请求处理完毕）触发。
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before the delete is tried, so a repeat call returns early even if the first delete
        // failed and was only logged.
        _disposed = true;
        if (_tempPath is null)
        {
            return;
        }
        try
        {
            if (File.Exists(_tempPath))
            {
                File.Delete(_tempPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "清理预处理临时副本失败（可忽略）：{TempPath}", _tempPath);
        }
    }
}
