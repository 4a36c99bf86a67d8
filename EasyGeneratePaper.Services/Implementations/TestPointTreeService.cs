/*
 * Manages a hierarchical tree of test points that are stored as flat rows linked by ParentId, with
 * 0 marking top-level rows, and serves the tree as nested DTOs. Reads go through GetTreeAsync,
 * which builds the tree once with BuildTreeAsync and AttachChildren, caches it in memory and gives
 * each caller a deep copy. Every write that changes stored rows (add, rename, cascading delete,
 * reorder, bulk import) ends by calling InvalidateTreeCache, so the next read rebuilds from the
 * repository. Siblings are ordered by SortOrder, with ties broken by Id, and imports reuse levels
 * already present by name under the same parent.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Ids;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 考点管理服务实现。数据访问经仓储层完成；结构变更操作后输出日志。
/// </summary>
public class TestPointTreeService : ITestPointTreeService
{
    private readonly IRepository<TestPointTree> _repository;
    private readonly IRepository<TestQuestionAudited> _questionAuditedRepository;
    private readonly ILogger<TestPointTreeService> _logger;
    private readonly ISnowflakeIdGenerator _idGenerator;

    // 考点树读多写少：缓存完整树，查询直接走内存。
    // 任何写操作调用 InvalidateTreeCache 让下次查询重建。
    private List<TestPointTreeNodeDto>? _treeCache;
    /// <summary>
    /// Bumped on every invalidation; GetTreeAsync compares it before and after a build to decide
    /// whether the tree it built may be cached.
    /// </summary>
    private int _treeCacheVersion;
    /// <summary>
    /// Guards both _treeCache and _treeCacheVersion. The build itself runs outside the lock, so
    /// concurrent reads that all find the cache empty may each query the repository.
    /// </summary>
    private readonly object _treeCacheLock = new();

    public TestPointTreeService(
        IRepository<TestPointTree> repository,
        ILogger<TestPointTreeService> logger,
        ISnowflakeIdGenerator idGenerator,
        IRepository<TestQuestionAudited> questionAuditedRepository)
    {
        _repository = repository;
        _logger = logger;
        _idGenerator = idGenerator;
        _questionAuditedRepository = questionAuditedRepository;
    }

    /// <summary>
    /// Callers always get a copy and never the cached list itself, so changing the result cannot
    /// alter later reads.
    /// </summary>
    public async Task<List<TestPointTreeNodeDto>> GetTreeAsync()
    {
        int version;
        lock (_treeCacheLock)
        {
            if (_treeCache is not null) return CloneTree(_treeCache);
            // For example, if the version is 3 here and AddAsync invalidates the cache during the
            // build, it becomes 4, and the finished tree is returned but left uncached.
            version = _treeCacheVersion;
        }

        var tree = await BuildTreeAsync();

        lock (_treeCacheLock)
        {
            // A write that invalidated the cache while this build was in progress bumped the
            // version, so a tree read before that write is returned but not cached.
            if (version == _treeCacheVersion) _treeCache = tree;
            return CloneTree(tree);
        }
    }

    /// <summary>
    /// Reads only the question and point id columns of all audited rows and counts distinct
    /// question ids per point, so a question listed twice under one point counts once: rows
    /// (q1,p5), (q1,p5) and (q2,p5) give p5 → 2. Points with no rows are absent from the dictionary
    /// rather than mapped to 0. Failures are logged and rethrown unchanged.
    /// </summary>
    public async Task<Dictionary<long, int>> GetQuestionCountByPointAsync(CancellationToken ct = default)
    {
        try
        {
            var rows = await _questionAuditedRepository.Queryable()
                .Select(x => new { x.TestQuestionId, x.TestPointId })
                .ToListAsync(ct);
            return rows.GroupBy(x => x.TestPointId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.TestQuestionId).Distinct().Count());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "统计考点全量题目数量失败");
            throw;
        }
    }

    /// <summary>
    /// Loads every row in one query, groups the rows by ParentId into sorted DTO lists, then links
    /// children from the top-level list downward. A row whose ParentId is not 0 and matches no
    /// loaded row is never reached, so it does not appear in the result. Both phases log their
    /// elapsed milliseconds.
    /// </summary>
    private async Task<List<TestPointTreeNodeDto>> BuildTreeAsync()
    {

        DateTime start = DateTime.Now;
        var all = await _repository.GetListAsync();
        double elapsed = (DateTime.Now - start).TotalMilliseconds;
        _logger.LogInformation($"查询考点树耗时：{elapsed} ms");
        start = DateTime.Now;
        var byParent = all
            .GroupBy(n => n.ParentId)
            .ToDictionary(g => g.Key, g => g.OrderBy(n => n.SortOrder).ThenBy(n => n.Id).Select(ToDto).ToList());

        // 顶层节点：父 Id 为 0。
        var roots = byParent.TryGetValue(0, out var top) ? top : new List<TestPointTreeNodeDto>();
        foreach (var root in roots)
            AttachChildren(root, byParent);
        elapsed = (DateTime.Now - start).TotalMilliseconds;
        _logger.LogInformation($"组装考点树耗时：{elapsed} ms");
        return roots;
    }

    // 树结构变更的写操作统一调用，下次查询触发缓存重建。
    private void InvalidateTreeCache()
    {
        lock (_treeCacheLock)
        {
            _treeCache = null;
            // The increment tells any build already in progress that the data it read may be
            // stale.
            _treeCacheVersion++;
        }
    }

    /// <summary>
    /// A null parentId creates a top-level node of grade 1. Otherwise the parent must exist, and
    /// the child's grade is one more than the parent's. Null text is stored as an empty string, and
    /// any other text is trimmed first.
    /// </summary>
    public async Task<TestPointTreeNodeDto> AddAsync(long? parentId, string nodeText)
    {
 

        var text = nodeText?.Trim() ?? string.Empty;
        var effectiveParentId = 0L;
        var grade = 1;
        if (parentId.HasValue)
        {
            var parent = await _repository.GetByIdAsync(parentId.Value);
            if (parent is null)
                throw new InvalidOperationException("父节点不存在");
            effectiveParentId = parent.Id;
            grade = parent.Grade + 1;
        }

        // 新节点排在同级末尾
        var siblings = await _repository.Queryable().Where(n => n.ParentId == effectiveParentId).ToListAsync();
        // SortOrder is one past the largest sibling value, or 1 when there are no siblings;
        // siblings at 1, 2 and 5 give 6.
        var nextSort = siblings.Count == 0 ? 0 : siblings.Max(n => n.SortOrder);

        var entity = new TestPointTree
        {
            ParentId = effectiveParentId,
            NodeText = text,
            TestQuestionCount = 0,
            Grade = grade,
            SortOrder = nextSort + 1
        };
        await _repository.InsertAsync(entity);

        _logger.LogInformation("新增考点：Id={Id}, ParentId={ParentId}, NodeText={NodeText}",
            entity.Id, effectiveParentId, text);
        InvalidateTreeCache();
        return ToDto(entity);
    }

    /// <summary>
    /// Only NodeText changes. The text is trimmed, null becomes an empty string, and a missing id
    /// throws InvalidOperationException.
    /// </summary>
    public async Task RenameAsync(long id, string nodeText)
    {
        var entity = await _repository.GetByIdAsync(id)
                     ?? throw new InvalidOperationException("考点不存在");

        var text = nodeText?.Trim() ?? string.Empty;
        entity.NodeText = text;
   
        await _repository.UpdateAsync(entity);
        _logger.LogInformation("重命名考点：Id={Id}, NodeText={NodeText}", id, text);
        InvalidateTreeCache();
    }

    /// <summary>
    /// Returns (false, 0) without deleting anything when the id is not stored. Otherwise the node
    /// and all its descendants are removed in one range delete. The second value is the number of
    /// descendants removed, not counting the node itself: a node with two children and one
    /// grandchild yields (true, 3).
    /// </summary>
    public async Task<(bool Success, int RemovedQuestionCount)> DeleteAsync(long id)
    {
        var all = await _repository.GetListAsync();
        if (all.All(n => n.Id != id))
            return (false, 0);

        var idsToDelete = new List<long>();
        // Walks the full table loaded above, so descendants are found without further queries.
        CollectDescendants(all, id, idsToDelete);
        await _repository.DeleteRangeAsync(idsToDelete.Cast<object>());

        _logger.LogInformation("删除考点（级联）：RootId={Id}, 删除节点数={Count}", id, idsToDelete.Count);
        InvalidateTreeCache();
        return (true, idsToDelete.Count - 1);
    }

    /// <summary>
    /// Swaps SortOrder with the adjacent sibling in the chosen direction. Returns false, leaving
    /// data unchanged, when the node is missing or is already first (moving up) or last (moving
    /// down).
    /// </summary>
    public async Task<bool> MoveAsync(long id, bool up)
    {
        var node = await _repository.GetByIdAsync(id);
        if (node is null) return false;

        var siblings = await _repository.Queryable()
            .Where(n => n.ParentId == node.ParentId)
            .OrderBy(n => n.SortOrder)
            .ToListAsync();

        var index = siblings.FindIndex(n => n.Id == id);
        if (index < 0) return false;

        var target = up ? index - 1 : index + 1;
        if (target < 0 || target >= siblings.Count) return false;

        // 与相邻兄弟节点交换 SortOrder
        (node.SortOrder, siblings[target].SortOrder) = (siblings[target].SortOrder, node.SortOrder);
        // Both rows are written so the two sort values trade places; the tree is rebuilt from
        // these values on the next read.
        await _repository.UpdateAsync(node);
        await _repository.UpdateAsync(siblings[target]);

        _logger.LogInformation("移动考点顺序：Id={Id} 与 {TargetId} 交换 SortOrder", id, siblings[target].Id);
        InvalidateTreeCache();
        return true;
    }

    /// <summary>
    /// Each row is normalized, checked and deduplicated within the batch, then walked level by
    /// level from the top. A same-named child under the current parent is reused, and any missing
    /// level is created. New nodes get ids up front so deeper levels can reference them before
    /// anything is written, and all of them go in one range insert at the end.
    /// </summary>
    public async Task<KnowledgePointImportResultDto> ImportAsync(IReadOnlyList<KnowledgePointImportPathDto> paths)
    {
        var result = new KnowledgePointImportResultDto
        {
            TotalRows = paths.Count,
            DetectedLevelCount = paths.Count == 0 ? 0 : paths.Max(p => p.Levels.Count)
        };
        if (paths.Count == 0)
            return result;

        var all = await _repository.GetListAsync();
        // Next free SortOrder per parent, one past the current maximum; top-level siblings up to 3
        // make the first new top-level node 4.
        var nextSortOrder = all.GroupBy(n => n.ParentId)
            .ToDictionary(g => g.Key, g => g.Max(n => n.SortOrder) + 1);

        var toInsert = new List<TestPointTree>();
        // Seeded with the stored nodes, so a level already stored under the same parent is reused;
        // of stored siblings with the same name, the first in tree order is taken.
        var childIndex = all.GroupBy(n => n.ParentId).ToDictionary(
            g => g.Key,
            g => g.OrderBy(n => n.SortOrder).ThenBy(n => n.Id).DistinctBy(n => n.NodeText)
                .ToDictionary(n => n.NodeText, StringComparer.Ordinal));
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);

        foreach (var path in paths)
        {
            // Rows with an empty path, or with a blank or over-long level, are reported and
            // skipped, and they are not counted as duplicates.
            var (levels, error) = NormalizePath(path);
            if (error is not null)
            {
                result.Errors.Add(error);
                continue;
            }

            // The key is built from trimmed names, so two rows that differ only in surrounding
            // whitespace count as the same path.
            var key = string.Join('\u001f', levels!);
            if (!seenPaths.Add(key))
            {
                result.DuplicateInFileCount++;
                continue;
            }

            var parentId = 0L;
            for (var depth = 0; depth < levels!.Count; depth++)
            {
                var name = levels[depth];
                // Grade follows the depth within the path, so the first level is grade 1 and sits
                // directly under parent 0.
                var grade = depth + 1;

                TestPointTree? existing = null;
                // A level whose name is already under the same parent, stored or created earlier in
                // this import, is reused rather than inserted again.
                if (childIndex.TryGetValue(parentId, out var childNodes))
                    childNodes.TryGetValue(name, out existing);

                if (existing is not null)
                {
                    parentId = existing.Id;
                    continue;
                }

                var node = new TestPointTree
                {
                    Id = _idGenerator.NextId(),
                    ParentId = parentId,
                    NodeText = name,
                    TestQuestionCount = 0,
                    Grade = grade,
                    SortOrder = TakeNextSortOrder(nextSortOrder, parentId)
                };
                toInsert.Add(node);
                // Registering the new node lets later levels and rows in this import find it and
                // attach under it instead of creating a second copy.
                if (!childIndex.TryGetValue(parentId, out childNodes))
                {
                    childNodes = new Dictionary<string, TestPointTree>(StringComparer.Ordinal);
                    childIndex[parentId] = childNodes;
                }
                childNodes[name] = node;
                parentId = node.Id;
            }
        }

        if (toInsert.Count > 0)
        {
            await _repository.InsertRangeAsync(toInsert);
            // Counts nodes created across all levels, not rows: a single row a/b/c with nothing
            // stored adds 3.
            result.InsertedCount = toInsert.Count;
            InvalidateTreeCache();
        }

        _logger.LogInformation(
            "导入考点：解析行数={TotalRows}, 层级数={Levels}, 新增={Inserted}, 文件内重复={Dup}, 错误={Errors}",
            result.TotalRows, result.DetectedLevelCount, result.InsertedCount, result.DuplicateInFileCount, result.Errors.Count);

        foreach (var error in result.Errors)
            _logger.LogWarning("导入考点跳过：{Error}", error);

        return result;
    }

    /// <summary>
    /// Applies only the per-row normalization checks, without reading the repository or detecting
    /// duplicates, and returns the messages in row order.
    /// </summary>
    public List<string> ValidatePaths(IReadOnlyList<KnowledgePointImportPathDto> paths)
    {
        var errors = new List<string>();
        foreach (var path in paths)
        {
            var (_, error) = NormalizePath(path);
            if (error is not null)
                errors.Add(error);
        }
        return errors;
    }

    private static List<TestPointTreeNodeDto> CloneTree(List<TestPointTreeNodeDto> source)
    {
        var clone = new List<TestPointTreeNodeDto>(source.Count);
        foreach (var n in source)
            clone.Add(CloneNode(n));
        return clone;
    }

    // 深拷贝节点及其全部子节点，避免调用方修改缓存。
    private static TestPointTreeNodeDto CloneNode(TestPointTreeNodeDto node)
    {
        var clone = new TestPointTreeNodeDto
        {
            Id = node.Id,
            ParentId = node.ParentId,
            NodeText = node.NodeText,
            TestQuestionCount = node.TestQuestionCount,
            Grade = node.Grade,
            SortOrder = node.SortOrder,
            Children = new ObservableCollection<TestPointTreeNodeDto>()
        };
        foreach (var child in node.Children)
            clone.Children.Add(CloneNode(child));
        return clone;
    }

    // —— 映射 ——
    private static TestPointTreeNodeDto ToDto(TestPointTree entity) => new()
    {
        Id = entity.Id,
        ParentId = entity.ParentId,
        NodeText = entity.NodeText,
        TestQuestionCount = entity.TestQuestionCount,
        Grade = entity.Grade,
        SortOrder = entity.SortOrder
    };

    /// <summary>
    /// Recursively replaces each node's Children with the DTOs grouped under its Id. A node with no
    /// entry in byParent keeps whatever Children the DTO was created with.
    /// </summary>
    private static void AttachChildren(TestPointTreeNodeDto node,
        Dictionary<long, List<TestPointTreeNodeDto>> byParent)
    {
        if (byParent.TryGetValue(node.Id, out var kids))
        {
            node.Children =new ObservableCollection<TestPointTreeNodeDto>(kids);
            foreach (var child in kids)
                AttachChildren(child, byParent);
        }
    }

    /// <summary>收集某节点及其全部后代的 Id（级联删除）。</summary>
    private static void CollectDescendants(List<TestPointTree> all, long id, List<long> result)
    {
        // The starting id is added first, so the list always contains it and holds one more entry
        // than there are descendants. Each level rescans the whole list for children.
        result.Add(id);
        foreach (var child in all.Where(n => n.ParentId == id))
            CollectDescendants(all, child.Id, result);
    }

    /// <summary>
    /// Trims every level and stops at the first failing one, reporting the row number and the
    /// 1-based level. After trimming, a name of 400 characters is accepted and 401 is rejected.
    /// </summary>
    private static (List<string>? Levels, string? Error) NormalizePath(KnowledgePointImportPathDto path)
    {
        if (path.Levels.Count == 0)
            return (null, $"第 {path.RowNumber} 行：考点路径为空");

        var normalized = new List<string>(path.Levels.Count);
        for (var i = 0; i < path.Levels.Count; i++)
        {
            var name = path.Levels[i]?.Trim() ?? string.Empty;
            if (name.Length == 0)
                return (null, $"第 {path.RowNumber} 行：第 {i + 1} 级考点名称为空");
            if (name.Length > 400)
                return (null, $"第 {path.RowNumber} 行：第 {i + 1} 级考点名称超过 400 字");
            normalized.Add(name);
        }

        return (normalized, null);
    }

    /// <summary>
    /// Parents created during this import have no entry and start at 1. Each call advances the
    /// stored value by one, so their children get 1, 2, 3 in import order.
    /// </summary>
    private static int TakeNextSortOrder(Dictionary<long, int> nextSortOrder, long parentId)
    {
        if (!nextSortOrder.TryGetValue(parentId, out var value))
            value = 1;
        nextSortOrder[parentId] = value + 1;
        return value;
    }
}
