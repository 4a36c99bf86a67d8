using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 题目审核页面 HTML 准备与刷新服务。
/// </summary>
public interface IQuestionAuditHtmlService
{
    /// <summary>
    /// 确保指定题目的 html 已生成。
    /// </summary>
    Task<QuestionAuditHtmlResultDto> EnsureHtmlsAsync(long testQuestionId, string? baseDirectory = null, CancellationToken ct = default);

    /// <summary>
    /// 获取指定文件类型的原文件路径。
    /// </summary>
    string GetSourceFilePath(long testQuestionId, Dtos.QuestionFileKind kind, string? baseDirectory = null);

    /// <summary>
    /// 刷新指定类型的 html。
    /// </summary>
    Task<string> RefreshHtmlAsync(long testQuestionId, Dtos.QuestionFileKind kind, string? baseDirectory = null, CancellationToken ct = default);
}
