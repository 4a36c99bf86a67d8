using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 面向 UI 层的 HTML 服务。负责确保题目 html 已生成。
/// </summary>
public interface IQuestionHtmlService
{
    /// <summary>
    /// 确保 html 已生成。
    /// </summary>
    Task<QuestionHtmlResultDto> EnsureHtmlAsync(long testQuestionId, string? baseDirectory = null, CancellationToken ct = default);

    /// <summary>
    /// 获取题目原文件路径。
    /// </summary>
    string GetSourceFilePath(long testQuestionId, string? baseDirectory = null);
}
