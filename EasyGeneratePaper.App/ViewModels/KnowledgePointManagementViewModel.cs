/*
 * Backs a screen for managing a multi-level tree of knowledge points and mirrors every persisted
 * change into the bound Nodes collection. Add, rename, delete and move first call the tree
 * service, then patch the local nodes in place. Import is the exception: it reloads the whole
 * tree. Import runs in two steps. SelectImportFile parses and validates a template off the UI
 * thread and caches an error-free result in _pendingParseResult. ImportDataAsync can only persist
 * that cached result. The add dialog state (_addTarget, _addAsChild) is set by the command that
 * opens the dialog and read later by ConfirmEditAsync and InsertNewNode. The partial change hooks
 * re-raise the computed properties so command buttons re-query their CanExecute.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 考点管理 ViewModel（多级树结构 CRUD）。
/// </summary>
public partial class KnowledgePointManagementViewModel : ViewModelBase
{
    /// <summary>
    /// Persists every tree change and supplies the tree, the per-point question counts, path
    /// validation and bulk import; the local tree is changed only after its calls return.
    /// </summary>
    private readonly ITestPointTreeService _service;
    private readonly IFileDialogService _fileDialogService;
    private readonly KnowledgePointTemplateParser _parser;
    private readonly ILogger<KnowledgePointManagementViewModel> _logger;
    // 当前已解析、可执行导入的模板数据（须为正常检测完成之后产生）。
    private KnowledgePointTemplateParseResult? _pendingParseResult;

    /// <summary>
    /// 构造考点管理 ViewModel。
    /// </summary>
    /// <param name="service">考点应用服务。</param>
    /// <param name="fileDialogService">文件对话框服务。</param>
    /// <param name="parser">考点模板解析器。</param>
    /// <param name="logger">日志记录器。</param>
    public KnowledgePointManagementViewModel(
        ITestPointTreeService service,
        IFileDialogService fileDialogService,
        KnowledgePointTemplateParser parser,
        ILogger<KnowledgePointManagementViewModel> logger)
    {
        _service = service;
        _fileDialogService = fileDialogService;
        _parser = parser;
        _logger = logger;
        Title = "考点管理";
    }

    /// <summary>根节点集合（树形绑定）。</summary>
    public ObservableCollection<TestPointTreeNodeDto> Nodes { get; } = [];

    /// <summary>
    /// Every selection-dependent command depends on this value through OnSelectedNodeChanged;
    /// ConfirmDeleteAsync resets it to null after each delete attempt.
    /// </summary>
    [ObservableProperty]
    private TestPointTreeNodeDto? _selectedNode;

    /// <summary>当前是否为编辑模式（否则为新增模式）。</summary>
    [ObservableProperty]
    private bool _isEditMode;

    /// <summary>编辑/新增对话框中的文本。</summary>
    [ObservableProperty]
    private string _editText = string.Empty;

    /// <summary>是否有树节点被选中（Command 的 CanExecute 条件）。</summary>
    public bool HasSelection => SelectedNode != null;

    /// <summary>当前选中节点是否拥有子节点（Command 的 CanExecute 条件）。</summary>
    public bool HasChildren => SelectedNode != null && SelectedNode.Children.Count > 0;

    // 新增目标：null 表示新增根节点，否则按 _addAsChild 作为父节点或同级参照节点。
    private TestPointTreeNodeDto? _addTarget;
    /// <summary>
    /// True means the new node goes under _addTarget. False means it goes beside _addTarget under
    /// the same parent. It is ignored when _addTarget is null.
    /// </summary>
    private bool _addAsChild;

    /// <summary>
    /// Filled by PrepareDelete, including the descendant count, just before the confirm overlay
    /// opens.
    /// </summary>
    [ObservableProperty]
    private string _deleteConfirmMessage = string.Empty;

    /// <summary>删除进行中标志，防止重复删除。</summary>
    [ObservableProperty]
    private bool _isDeleting;

    /// <summary>编辑/新增对话框可见性。</summary>
    [ObservableProperty]
    private bool _isDialogOpen;

    /// <summary>删除确认弹出层可见性。</summary>
    [ObservableProperty]
    private bool _isDeleteConfirmOpen;

    /// <summary>导入考点对话框可见性。</summary>
    [ObservableProperty]
    private bool _isImportDialogOpen;

    /// <summary>导入进行中标志，防止重复导入。</summary>
    [ObservableProperty]
    private bool _isImporting;

    /// <summary>选中的模板文件路径。</summary>
    [ObservableProperty]
    private string _selectedImportFilePath = string.Empty;

    /// <summary>选中的模板文件名（用于布局区域显示）。</summary>
    [ObservableProperty]
    private string _selectedImportFileName = string.Empty;

    /// <summary>导入结果摘要文本。</summary>
    [ObservableProperty]
    private string _importSummary = string.Empty;

    /// <summary>导入结果逐条描述。</summary>
    public ObservableCollection<string> ImportMessages { get; } = [];

    /// <summary>已成功导入标志；为真时按钮变化并禁用，直到关闭对话框。</summary>
    [ObservableProperty]
    private bool _hasImported;

    /// <summary>模板检测进行中标志，防止重复检测。</summary>
    [ObservableProperty]
    private bool _isDetecting;

    /// <summary>是否已完成检测且未报错；为真时启用"导入数据"按钮。</summary>
    [ObservableProperty]
    private bool _hasDetected;

    /// <summary>检测成功后的摘要文本。</summary>
    [ObservableProperty]
    private string _detectionSummary = string.Empty;

    /// <summary>是否未在删除中（用于禁用取消按钮）。</summary>
    public bool NotDeleting => !IsDeleting;

    /// <summary>是否未在导入中，用于禁用对话框取消按钮。</summary>
    public bool NotImporting => !IsImporting;

    /// <summary>是否可执行"导入数据"：已检测无错误且未导入过且未在导入中。</summary>
    public bool CanImportData => HasDetected && NotImporting && !HasImported;

    // 选中项变化时刷新各 CanExecute 的依赖属性。
    partial void OnSelectedNodeChanged(TestPointTreeNodeDto? value)
    {
        // HasSelection and HasChildren are computed from SelectedNode, so their change notices and
        // each command's CanExecute refresh must be raised by hand here, or the buttons keep their
        // old enabled state.
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasChildren));
        AddChildCommand.NotifyCanExecuteChanged();
        AddSiblingCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        PrepareDeleteCommand.NotifyCanExecuteChanged();
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
        CollapseCommand.NotifyCanExecuteChanged();
        ExpandCommand.NotifyCanExecuteChanged();
    }

    // IsDeleting 变化时，同步刷新 NotDeleting 依赖属性。
    partial void OnIsDeletingChanged(bool value)
    {
        // NotDeleting is computed, so bindings learn of the change only through this explicit
        // notice.
        OnPropertyChanged(nameof(NotDeleting));
    }

    // 导入状态变化时，同步刷新导入按钮禁用依赖属性。
    partial void OnIsImportingChanged(bool value)
    {
        // CanImportData reads IsImporting, HasDetected and HasImported, so each hook that changes
        // one of them re-raises it along with the command's CanExecute.
        OnPropertyChanged(nameof(NotImporting));
        OnPropertyChanged(nameof(CanImportData));
        ImportDataCommand.NotifyCanExecuteChanged();
    }

    // 模板文件变化时重算导入就绪条件。
    partial void OnSelectedImportFilePathChanged(string value)
    {
        // The formula for CanImportData does not read the path, but re-raising it here makes the
        // import button re-query whenever a new file is chosen.
        OnPropertyChanged(nameof(CanImportData));
        ImportDataCommand.NotifyCanExecuteChanged();
    }

    // 导入完成标志变化时，同步刷新导入按钮禁用依赖属性。
    partial void OnHasImportedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanImportData));
        ImportDataCommand.NotifyCanExecuteChanged();
    }

    // 检测状态变化时重算导入就绪条件。
    partial void OnHasDetectedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanImportData));
        ImportDataCommand.NotifyCanExecuteChanged();
    }

    /// <summary>加载考点树数据（异步命令）。</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // The start time is taken before the busy check, and the catch swallows failures, so the
        // duration is logged after both successful and failed loads.
        var startTime = DateTime.Now;

        // A load requested while IsBusy is already set returns at once, so overlapping reloads of
        // Nodes are dropped rather than queued.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            await ReloadTreeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载考点树失败");
        }
        finally
        {
            IsBusy = false;
        }

        _logger.LogInformation("考点树加载完成，耗时 {Duration} 毫秒", (DateTime.Now - startTime).TotalMilliseconds);
    }

    /// <summary>打开新增根节点对话框。</summary>
    [RelayCommand]
    private void AddRoot()
    {
        // A null target makes ConfirmEditAsync send a null parent id and InsertNewNode append to
        // the root collection.
        _addTarget = null;
        _addAsChild = false;
        IsEditMode = false;
        EditText = string.Empty;
        IsDialogOpen = true;
    }

    /// <summary>为当前选中节点打开新增子节点对话框。</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void AddChild()
    {
        // The target is captured when the dialog opens, so changing the selection before
        // confirming does not change where the node is added.
        _addTarget = SelectedNode;
        _addAsChild = true;
        IsEditMode = false;
        EditText = string.Empty;
        IsDialogOpen = true;
    }

    /// <summary>为当前选中节点打开新增同级节点对话框。</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void AddSibling()
    {
        _addTarget = SelectedNode;
        _addAsChild = false;
        IsEditMode = false;
        EditText = string.Empty;
        IsDialogOpen = true;
    }

    /// <summary>打开编辑当前选中节点名称的对话框。</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Edit()
    {
        // _addTarget is left as it is, because the edit path in ConfirmEditAsync uses SelectedNode
        // at confirm time instead.
        IsEditMode = true;
        EditText = SelectedNode?.NodeText ?? string.Empty;
        IsDialogOpen = true;
    }

    /// <summary>确认对话框：根据模式执行新增或重命名。</summary>
    [RelayCommand]
    private async Task ConfirmEditAsync()
    {
        // Text that is empty or only whitespace returns before any service call, which leaves the
        // dialog open with nothing saved.
        var text = EditText?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return;

        try
        {
            if (IsEditMode)
            {
                if (SelectedNode != null)
                {
                    // The rename is persisted first, and the local NodeText changes only if the
                    // service call does not throw, so the tree never shows a name that was not
                    // saved.
                    await _service.RenameAsync(SelectedNode.Id, text);
                    SelectedNode.NodeText = text;
                }
            }
            else
            {
                // Parent id rule: a child goes under the target's Id, and a sibling takes the
                // target's ParentId, where 0 marks a root and becomes null. For example, a child
                // of node 7 gets 7, a sibling of a node with ParentId 12 gets 12, and a sibling of
                // a node with ParentId 0 gets null.
                var parentId = _addTarget != null
                    ? (_addAsChild ? _addTarget.Id : _addTarget.ParentId != 0 ? _addTarget.ParentId : (long?)null)
                    : (long?)null;
                var newNode = await _service.AddAsync(parentId, text);
                // The node returned by the service is placed locally by the same child, sibling or
                // root rule, which avoids a full reload.
                InsertNewNode(newNode);
            }

            IsDialogOpen = false;
        }
        catch (Exception ex)
        {
            // 重名或业务异常：保留对话框便于修正。
            _logger.LogError(ex, "保存考点失败");
        }
    }

    /// <summary>取消编辑/新增对话框。</summary>
    [RelayCommand]
    private void CancelEdit() => IsDialogOpen = false;

    /// <summary>打开删除确认弹出层。</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void PrepareDelete()
    {
        if (SelectedNode == null) return;
        // For example, a node with two children, one of which has three children, gives 2 + 3 = 5,
        // and the message then mentions the five sub-points that will go with it.
        var count = CountDescendants(SelectedNode);
        DeleteConfirmMessage = count > 0
            ? $"确定删除考点「{SelectedNode.NodeText}」吗？该考点下有 {count} 个子考点，将一并删除。"
            : $"确定删除考点「{SelectedNode.NodeText}」吗？";
        IsDeleteConfirmOpen = true;
    }

    /// <summary>确认删除：调用整树删除并从集合中移除。</summary>
    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // The node is captured before the await, so a selection change while the delete runs
        // cannot change which node is removed locally.
        var nodeToDelete = SelectedNode;
        if (nodeToDelete == null) return;

        IsDeleting = true;
        try
        {
            // DeleteAsync runs on the thread pool so the UI stays responsive; only Success is
            // checked, and on false the tree is left untouched.
            var result = await Task.Run(async () => await _service.DeleteAsync(nodeToDelete.Id));
            if (!result.Success) return;

            // The node is found by reference in whichever collection holds it. Removing it also
            // drops its whole subtree, because the descendants live in its Children.
            if (TryLocateSibling(Nodes, nodeToDelete, out var siblings, out var index))
                siblings!.RemoveAt(index);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除考点失败");
        }
        finally
        {
            // These run whether the delete succeeded, failed or threw. Clearing the selection
            // fires OnSelectedNodeChanged, which disables the selection commands.
            IsDeleting = false;
            IsDeleteConfirmOpen = false;
            SelectedNode = null;
        }
    }

    /// <summary>取消删除，关闭弹出层。</summary>
    [RelayCommand]
    private void CancelDelete() => IsDeleteConfirmOpen = false;

    /// <summary>向上调整顺序。</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task MoveUpAsync() => await PerformMoveAsync(true);

    /// <summary>向下调整顺序。</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task MoveDownAsync() => await PerformMoveAsync(false);

    private async Task PerformMoveAsync(bool up)
    {
        if (SelectedNode == null) return;
        try
        {
            // The order is persisted first. A false result leaves the local tree unchanged, so the
            // displayed order follows the service.
            var ok = await _service.MoveAsync(SelectedNode.Id, up);
            if (!ok) return;

            if (TryLocateSibling(Nodes, SelectedNode, out var siblings, out var index))
            {
                // The move is bounded within the node's own sibling collection. Moving index 0 up
                // gives target -1, and moving the last index down gives Count; both are skipped.
                var target = up ? index - 1 : index + 1;
                if (target >= 0 && target < siblings!.Count)
                    siblings.Move(index, target);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "调整考点顺序失败");
        }
    }

    /// <summary>折叠当前选中节点（含所有后代）。</summary>
    [RelayCommand(CanExecute = nameof(HasChildren))]
    private void Collapse()
    {
        // The expanded flag is set recursively on the node and every descendant, not just on the
        // selected level.
        if (SelectedNode != null)
            SetSubtreeExpanded(SelectedNode, false);
    }

    /// <summary>展开当前选中节点（含所有后代）。</summary>
    [RelayCommand(CanExecute = nameof(HasChildren))]
    private void Expand()
    {
        if (SelectedNode != null)
            SetSubtreeExpanded(SelectedNode, true);
    }

    /// <summary>打开导入考点对话框，并清空上一次导入的结果消息。</summary>
    [RelayCommand]
    private void OpenImportDialog()
    {
        // Every import field is reset, so a reopened dialog starts with no file, no detection
        // result and the import button disabled.
        ImportSummary = string.Empty;
        ImportMessages.Clear();
        SelectedImportFilePath = string.Empty;
        SelectedImportFileName = string.Empty;
        HasImported = false;
        HasDetected = false;
        DetectionSummary = string.Empty;
        // Clearing the cached result means ImportDataAsync cannot persist a template detected in
        // an earlier session.
        _pendingParseResult = null;
        IsDetecting = false;
        IsImportDialogOpen = true;
    }

    /// <summary>关闭导入考点对话框；保留已导入的数据，仅关闭窗口。</summary>
    [RelayCommand]
    private void CloseImportDialog() => IsImportDialogOpen = false;

    /// <summary>下载模板：通过系统另存为对话框将源模板文件保存到用户指定位置。</summary>
    [RelayCommand]
    private void DownloadTemplate()
    {
        // Results of any earlier download or import are cleared, so the summary shows only this
        // download's outcome.
        ImportSummary = string.Empty;
        ImportMessages.Clear();
        try
        {
            var targetPath = _fileDialogService.PickSaveExcelFile("考点模板.xlsx");
            // Cancelling the save dialog returns without a message and leaves the cleared summary
            // empty.
            if (targetPath == null) return; // 用户取消保存，视为静默操作。

            // The template is read from a Files folder under the application's base directory, not
            // from the current working directory.
            var sourcePath = Path.Combine(AppContext.BaseDirectory, "Files", "考点模板.xlsx");
            if (!File.Exists(sourcePath))
            {
                ImportMessages.Add($"模板源文件缺失：{sourcePath}");
                ImportSummary = "下载失败";
                return;
            }
            // With overwrite set to true, an existing file at the chosen path is replaced instead
            // of causing an exception.
            File.Copy(sourcePath, targetPath, overwrite: true);
            ImportSummary = $"模板已保存到：{targetPath}";
        }
        catch (Exception ex)
        {
            // Any failure, such as an unwritable target, is shown as a message rather than
            // rethrown.
            ImportMessages.Add(ex.Message);
            ImportSummary = "下载失败";
        }
    }

    /// <summary>选择模板文件：记录文件名与路径，并立即执行解析与完整性检测。</summary>
    [RelayCommand]
    private async Task SelectImportFile()
    {
        // A new file cannot be picked while detection or import is running, so the cached result
        // cannot be swapped out mid-operation.
        if (IsImporting || IsDetecting) return;
        var filePath = _fileDialogService.PickOpenExcelFile();
        if (filePath == null) return;

        // All detection state is reset before parsing, so a failed or empty detection can never
        // leave an earlier template's result importable.
        SelectedImportFilePath = filePath;
        SelectedImportFileName = Path.GetFileName(filePath);
        ImportSummary = string.Empty;
        ImportMessages.Clear();
        HasImported = false;
        HasDetected = false;
        DetectionSummary = string.Empty;
        _pendingParseResult = null;
        // IsDetecting stays set for the whole background parse and validation, and the finally
        // block always clears it.
        IsDetecting = true;

        try
        {
            // 解析 + 跨行完整性校验合并为一次后台操作，二者均可能涉及文件 IO。
            var (parseResult, validationErrors) = await Task.Run(() =>
            {
                var parsed = _parser.Parse(filePath);
                var errors = _service.ValidatePaths(parsed.Paths);
                return (parsed, errors);
            });
            // Parser errors are listed first and path validation errors after them, so the list
            // follows the order of the checks.
            foreach (var message in parseResult.Errors)
                ImportMessages.Add(message);
            foreach (var message in validationErrors)
                ImportMessages.Add(message);

            // Any single error from either source blocks import. The user must fix the file and
            // select it again.
            if (parseResult.Errors.Count > 0 || validationErrors.Count > 0)
            {
                _pendingParseResult = null;
                DetectionSummary = "模板文件存在错误，请修改后重新选择导入。";
                HasDetected = false;
                return;
            }

            // A file that produces no errors but also no paths is still rejected, since there
            // would be nothing to insert.
            if (parseResult.Paths.Count == 0)
            {
                _pendingParseResult = null;
                DetectionSummary = "模板文件中没有可导入的考点数据。";
                HasDetected = false;
                return;
            }

            // 检测成功：缓存解析结果，启用"导入数据"按钮。
            _pendingParseResult = parseResult;
            // Unique nodes can be fewer than rows, because rows that share ancestors count those
            // ancestors only once.
            var nodeCount = CountUniqueNodes(parseResult.Paths);
            DetectionSummary = BuildDetectionSummary(parseResult.LevelCount, parseResult.Paths.Count, nodeCount);
            HasDetected = true;
        }
        catch (Exception ex)
        {
            ImportMessages.Add(ex.Message);
            DetectionSummary = "模板检测失败";
            HasDetected = false;
            _pendingParseResult = null;
        }
        finally
        {
            IsDetecting = false;
        }
    }

    /// <summary>导入数据：持久化缓存中已通过完整性校验的解析结果（仅在检测完成后可用）。</summary>
    [RelayCommand(CanExecute = nameof(CanImportData))]
    private async Task ImportDataAsync()
    {
        // The cached result is taken into a local before the await, and the second guard stops a
        // repeated call while an import is running.
        var parseResult = _pendingParseResult;
        if (parseResult == null || IsImporting) return;

        ImportSummary = string.Empty;
        ImportMessages.Clear();
        // The detection summary is cleared so that only the import outcome is shown once the
        // import starts.
        DetectionSummary = string.Empty;
        IsImporting = true;

        try
        {
            // Only the cached, already validated paths are sent. The file is not parsed again, so
            // edits made to it after detection are not imported.
            var result = await Task.Run(async () => await _service.ImportAsync(parseResult.Paths));

            foreach (var message in result.Errors)
                ImportMessages.Add(message);
            ImportSummary = BuildImportSummary(parseResult, result);
            // The whole tree is reloaded rather than patched, because an import can add nodes at
            // many levels under many parents.
            await ReloadTreeAsync();
            // This is set only when both the import and the reload finish without throwing; it
            // then keeps the import button disabled until the dialog is reopened or another file
            // is chosen.
            HasImported = true;
        }
        catch (Exception ex)
        {
            ImportMessages.Add(ex.Message);
            ImportSummary = "导入失败";
            // 发生异常时不重置 HasDetected，保留重试机会。
        }
        finally
        {
            IsImporting = false;
        }
    }

    // 加载完整树并填充各叶子节点的有效题目数。
    private async Task ReloadTreeAsync()
    {
        // Nodes is cleared and refilled from fresh roots. The question counts are filled only
        // afterwards, because they are written onto these new node objects.
        var roots = await _service.GetTreeAsync();
        Nodes.Clear();
        foreach (var root in roots)
            Nodes.Add(root);

        var countMap = await _service.GetQuestionCountByPointAsync();
        FillValidQuestionCount(countMap);
    }

    /// <summary>
    /// Fills the counts starting from the current root collection.
    /// </summary>
    private void FillValidQuestionCount(Dictionary<long, int> countByPoint)
    {
        FillNodeCounts(Nodes, countByPoint);
    }

    private static void FillNodeCounts(ObservableCollection<TestPointTreeNodeDto> nodes, Dictionary<long, int> map)
    {
        foreach (var node in nodes)
        {
            // Only leaves carry a count, and a leaf id missing from the map gets 0. Nodes with
            // children get null. For example, with a map of {5: 3}, leaf 5 shows 3, leaf 6 shows
            // 0, and their parent shows nothing.
            node.ValidQuestionCount = node.Children.Count == 0
                ? map.GetValueOrDefault(node.Id, 0)
                : null;
            FillNodeCounts(node.Children, map);
        }
    }

    /// <summary>
    /// Counts the nodes below the given node at every depth, excluding the node itself; a leaf
    /// gives 0.
    /// </summary>
    private static int CountDescendants(TestPointTreeNodeDto node)
    {
        int count = 0;
        foreach (var child in node.Children)
            count += 1 + CountDescendants(child);
        return count;
    }

    /// <summary>
    /// Sets the same expanded value on the node and then, recursively, on every descendant.
    /// </summary>
    private static void SetSubtreeExpanded(TestPointTreeNodeDto node, bool expanded)
    {
        node.IsExpanded = expanded;
        foreach (var child in node.Children)
            SetSubtreeExpanded(child, expanded);
    }

    /// <summary>
    /// Searches depth-first and checks the whole current level before descending. On success it
    /// returns the collection that directly holds the target and its index there, which callers use
    /// to remove or reorder the node. On failure it returns false, null and -1.
    /// </summary>
    private static bool TryLocateSibling(
        ObservableCollection<TestPointTreeNodeDto> collection,
        TestPointTreeNodeDto target,
        out ObservableCollection<TestPointTreeNodeDto>? siblings,
        out int index)
    {
        for (int i = 0; i < collection.Count; i++)
        {
            // Nodes are matched by reference, not by Id, so only an instance that is actually in
            // the bound tree is found.
            if (ReferenceEquals(collection[i], target))
            {
                siblings = collection;
                index = i;
                return true;
            }
        }

        foreach (var child in collection)
        {
            if (TryLocateSibling(child.Children, target, out siblings, out index))
                return true;
        }

        siblings = null;
        index = -1;
        return false;
    }

    /// <summary>
    /// Does a pre-order depth-first search by Id and returns the first match, or null when no node
    /// in the tree has that id.
    /// </summary>
    private static TestPointTreeNodeDto? FindNodeById(
        ObservableCollection<TestPointTreeNodeDto> collection, long id)
    {
        foreach (var node in collection)
        {
            if (node.Id == id) return node;
            var found = FindNodeById(node.Children, id);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Applies the same child, sibling or root rule as the parent id computed in ConfirmEditAsync,
    /// and expands the parent so the new node is visible.
    /// </summary>
    private void InsertNewNode(TestPointTreeNodeDto newNode)
    {
        if (_addTarget == null)
        {
            Nodes.Add(newNode);
            return;
        }

        if (_addAsChild)
        {
            _addTarget.Children.Add(newNode);
            _addTarget.IsExpanded = true;
            return;
        }

        if (_addTarget.ParentId == 0)
        {
            Nodes.Add(newNode);
            return;
        }

        // A sibling is appended under the target's parent, found by Id. If that parent is not in
        // the local tree, the node is added at root level instead.
        var parent = FindNodeById(Nodes, _addTarget.ParentId);
        if (parent != null)
        {
            parent.Children.Add(newNode);
            parent.IsExpanded = true;
        }
        else
        {
            Nodes.Add(newNode);
        }
    }

    // 构建导入结果摘要：统计总错误数（解析错误 + 数据库错误），并报告「共计新增 N 个父子考点」。
    private static string BuildImportSummary(
        KnowledgePointTemplateParseResult parse, KnowledgePointImportResultDto result)
    {
        // Errors from the cached parse and from the import result are added together. For example,
        // 12 inserted nodes and 2 import errors give a summary reporting 12 added and 2 errors.
        var totalErrors = parse.Errors.Count + result.Errors.Count;
        var summary = $"导入成功：共计新增 {result.InsertedCount} 个父子考点";
        if (totalErrors > 0)
            summary += $"，错误 {totalErrors} 条";
        return summary + ".";
    }

    // 根据解析路径集合统计去重后的父子考点数量：每个唯一的完整路径前缀各算一个节点。
    private static int CountUniqueNodes(IReadOnlyList<KnowledgePointImportPathDto> paths)
    {
        // Each level of a row adds one key for the full path down to it. Keys are joined with the
        // U+001F separator, so equal names under different parents stay distinct. For example,
        // rows [A, B, C] and [A, B, D] give the keys A, A+B, A+B+C and A+B+D, which is 4 nodes.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in paths)
        {
            var prefix = string.Empty;
            foreach (var level in row.Levels)
            {
                var key = prefix.Length == 0 ? level : prefix + '\u001F' + level;
                set.Add(key);
                prefix = key;
            }
        }
        return set.Count;
    }

    // 构建检测成功后的摘要：检测到的级数、解析的行数与父子考点数量。
    private static string BuildDetectionSummary(int levelCount, int rowCount, int nodeCount)
        => $"检测到了 {levelCount} 级考点结构，共解析了 {rowCount} 行数据，父子考点共计 {nodeCount} 个，请确认是否需要导入数据？";
}
