/*
 * Declares analysis of a question file, import with an optional base directory and progress
 * reporting, and cancellation of unfinished background docx-to-HTML conversion.
 */
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

public interface IQuestionImportService
{
    Task<QuestionImportAnalyzeResultDto> AnalyzeAsync(string filePath);

    Task<QuestionImportResultDto> ImportAsync(string filePath, string? baseDirectory = null, IProgress<QuestionImportProgressDto>? progress = null);

    /// <summary>
    /// 取消尚未完成的后台 docx→html 转换。
    /// </summary>
    Task CancelPendingHtmlConversionAsync();
}
