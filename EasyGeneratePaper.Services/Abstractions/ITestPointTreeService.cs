using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 考点树 CRUD + 排序服务。
/// </summary>
public interface ITestPointTreeService
{
    /// <summary>
    /// 加载完整考点树。
    /// </summary>
    Task<List<TestPointTreeNodeDto>> GetTreeAsync();

    /// <summary>
    /// 按考点 Id 聚合每个考点的题数
    /// </summary>
    Task<Dictionary<long, int>> GetQuestionCountByPointAsync(CancellationToken ct = default);

    /// <summary>
    /// A null parent id adds the node at the root of the tree.
    /// </summary>
    Task<TestPointTreeNodeDto> AddAsync(long? parentId, string nodeText);

    Task RenameAsync(long id, string nodeText);

    /// <summary>
    /// 删除考点，返回是否成功及移除的题目数。
    /// </summary>
    Task<(bool Success, int RemovedQuestionCount)> DeleteAsync(long id);

    /// <summary>
    /// Moves a node up or down among its siblings; returns false when it cannot move.
    /// </summary>
    Task<bool> MoveAsync(long id, bool up);

    /// <summary>
    /// 按层级导入考点树。
    /// </summary>
    Task<KnowledgePointImportResultDto> ImportAsync(IReadOnlyList<KnowledgePointImportPathDto> paths);

    /// <summary>
    /// 校验层级结构，返回格式问题的文本清单，空清单表示校验通过。
    /// </summary>
    List<string> ValidatePaths(IReadOnlyList<KnowledgePointImportPathDto> paths);
}
