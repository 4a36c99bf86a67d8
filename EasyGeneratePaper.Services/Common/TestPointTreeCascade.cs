/*
 * Cascades check state through a tree of test-point DTOs. SetDescendants pushes one value down
 * every child level recursively. SyncAncestors walks upward through ParentId lookups in the
 * supplied dictionary, recomputing each parent from its children.
 */
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Common;

/// <summary>
/// 知识点/能力标签树的全选/反选级联逻辑：
/// 勾选父节点自动勾选全部后代，取消父节点自动取消全部后代；
/// 勾选/取消子节点后，所有祖先随之刷新为"全部子节点已选"的状态。
/// </summary>
public static class TestPointTreeCascade
{
    /// <summary>把指定节点的全部后代的 IsChecked 设为同一值。</summary>
    public static void SetDescendants(TestPointTreeNodeDto node, bool value)
    {
        // The node itself is left unchanged, and a leaf does nothing. Recursion depth equals the
        // subtree depth.
        foreach (var child in node.Children)
        {
            child.IsChecked = value;
            SetDescendants(child, value);
        }
    }

    /// <summary>自下而上刷新所有祖先节点的 IsChecked（全部子节点已选才为勾选）。</summary>
    public static void SyncAncestors(TestPointTreeNodeDto node, IReadOnlyDictionary<long, TestPointTreeNodeDto> nodeById)
    {
        var current = node;
        // The walk ends at a node whose ParentId is 0, or when the parent id is absent from the
        // dictionary.
        while (current.ParentId != 0L && nodeById.TryGetValue(current.ParentId, out var parent))
        {
            // A parent becomes checked only if it has children and every one of them is checked. A
            // childless parent is always unchecked.
            var shouldCheck = parent.Children.Count > 0 && parent.Children.All(c => c.IsChecked);
            if (parent.IsChecked == shouldCheck)
            {
                // 祖先状态未变化，其更上层也不会变化，可提前结束
                break;
            }

            parent.IsChecked = shouldCheck;
            current = parent;
        }
    }
}
