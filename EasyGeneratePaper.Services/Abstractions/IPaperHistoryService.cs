/*
 * Declares paged search over saved paper history and the rebuilding of manual-paper question DTOs
 * from a stored paper data JSON string, both cancellable.
 */
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

public interface IPaperHistoryService
{
    /// <summary>
    /// 分页搜索历史记录
    /// </summary>
    Task<PaperHistorySearchResult> SearchAsync(
        PaperHistorySearchRequest request,
        CancellationToken ct = default
    );

    /// <summary>
    /// 从 PaperDataJson 恢复题目列表
    /// </summary>
    Task<List<ManualPaperQuestionDto>> RestoreQuestionsAsync(
        string paperDataJson,
        CancellationToken ct = default
    );
}
