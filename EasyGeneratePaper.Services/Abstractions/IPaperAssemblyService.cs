using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 试卷装配服务：将选中的题目 docx 合并为最终试卷 docx。
/// </summary>
public interface IPaperAssemblyService
{
    /// <summary>
    /// 将指定题目列表按顺序合并为一个 docx 文件。
    /// </summary>
    /// <param name="items">按最终顺序排列的题目列表。</param>
    /// <param name="outputPath">输出 docx 文件绝对路径。</param>
    /// <param name="paperName">试卷名（可选）。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>实际输出的 docx 文件路径。</returns>
    Task<string> AssemblePaperDocxAsync(
        IReadOnlyList<PaperQuestionItem> items,
        string outputPath,
        string? paperName = null,
        CancellationToken ct = default);

    /// <summary>
    /// 完整导出流程：装配 docx 并导出。
    /// </summary>
    Task<PaperAssemblyResult> AssembleAndExportAsync(
        PaperAssemblyRequest request,
        CancellationToken ct = default);
}
