/*
 * View model for an automatic paper generation page. It loads a test-point tree and the enabled
 * question types and origins, keeps tree checkboxes consistent between parents and children, and
 * rebuilds a filtered display tree whenever the search text changes. Generation collects the
 * checked points, the positive per-type counts and the selected origins into a request, runs the
 * service with progress updates, and then asks through a confirm dialog whether to open a preview
 * window. Check state lives on the source nodes in _allRootNodes, while Nodes holds display
 * wrappers that are rebuilt from them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.App.Views;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>智能组卷页面 ViewModel（MVVM）。</summary>
public partial class IntelligentPaperViewModel : ViewModelBase
{
    private readonly IIntelligentPaperService _intelligentPaperService;
    private readonly IQuestionParameterService _parameterService;
    private readonly ITestPointTreeService _treeService;
    private readonly ILogger<IntelligentPaperViewModel> _logger;
    /// <summary>
    /// Maps every node id in the loaded tree to its source node, so GetParent can walk upward;
    /// RegisterNode fills it, and a duplicate id keeps the node registered last.
    /// </summary>
    private readonly Dictionary<long, TestPointTreeNodeDto> _nodeMap = [];
    /// <summary>
    /// Checked ids are always read from these source roots, never from the display wrappers in
    /// Nodes.
    /// </summary>
    private readonly List<TestPointTreeNodeDto> _allRootNodes = [];
    /// <summary>
    /// True while a cascade is changing IsChecked values, so those changes do not re-enter
    /// OnNodePropertyChanged.
    /// </summary>
    private bool _isSyncing;
    private bool _initialized;
    /// <summary>
    /// Cancellation source for the current generation run; each new run cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Runs when the user confirms the dialog; ShowMessage, ConfirmMessage and CancelMessage all
    /// clear it.
    /// </summary>
    private Action? _confirmAction;

    public IntelligentPaperViewModel(
        IIntelligentPaperService intelligentPaperService,
        IQuestionParameterService parameterService,
        ITestPointTreeService treeService,
        ILogger<IntelligentPaperViewModel> logger)
    {
        _intelligentPaperService = intelligentPaperService;
        _parameterService = parameterService;
        _treeService = treeService;
        _logger = logger;
        Title = "智能组卷";
    }

    /// <summary>过滤后的考点树节点集合。</summary>
    public ObservableCollection<TestPointFilterNode> Nodes { get; } = [];

    /// <summary>考点搜索关键字（TreeView 内显示过滤）。</summary>
    [ObservableProperty]
    public partial string PointSearchText { get; set; } = string.Empty;

    /// <summary>题型与每种题型的题量。</summary>
    public ObservableCollection<QuestionTypeCountItem> QuestionTypes { get; } = [];

    /// <summary>题目来源选项。</summary>
    public ObservableCollection<ManualPaperOriginOptionDto> Origins { get; } = [];

    /// <summary>使用频率模式。</summary>
    [ObservableProperty]
    public partial UseFrequencyMode UseFrequency { get; set; }

    /// <summary>试卷难度值。</summary>
    [ObservableProperty]
    public partial double DifficultyValue { get; set; } = 5.0;

    /// <summary>试卷目标适应度。</summary>
    [ObservableProperty]
    public partial double TargetFitness { get; set; } = 70.0;

    /// <summary>生成进度提示文本。</summary>
    [ObservableProperty]
    public partial string ProgressText { get; set; } = "请设置生成条件后点击「生成试卷」";

    /// <summary>是否正在生成（禁用连续操作）。</summary>
    [ObservableProperty]
    public partial bool IsGenerating { get; set; }

    /// <summary>是否显示提示消息窗口。</summary>
    [ObservableProperty]
    public partial bool IsMessageOpen { get; set; }

    /// <summary>消息标题。</summary>
    [ObservableProperty]
    public partial string MessageTitle { get; set; } = string.Empty;

    /// <summary>消息正文。</summary>
    [ObservableProperty]
    public partial string MessageText { get; set; } = string.Empty;

    /// <summary>消息类型（控制图标与颜色）。</summary>
    [ObservableProperty]
    public partial MessageKind MessageKind { get; set; }

    /// <summary>是否为确认对话框模式（显示确认/取消按钮）。</summary>
    [ObservableProperty]
    public partial bool IsConfirmMode { get; set; }


    /// <summary>已勾选的考点数量文本。</summary>
    public string CheckedPointCountText
        => $"已选 {GetCheckedPointIds().Count} 个考点";

    /// <summary>各题型总题量文本。</summary>
    public string TotalQuestionCountText
        => $"共 {QuestionTypes.Sum(t => t.Count)} 题";

    /// <summary>窗体加载时执行一次初始化。</summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        // Set before the first await, so a second call made while loading is still running returns
        // at once.
        _initialized = true;
        // Both loads run concurrently and each catches its own errors, so one failing does not
        // stop the other.
        await Task.WhenAll(LoadPointTreeAsync(), LoadParametersAsync());
        // The two text properties are computed on read, so they are raised by hand once the data
        // is filled.
        OnPropertyChanged(nameof(TotalQuestionCountText));
        OnPropertyChanged(nameof(CheckedPointCountText));
    }

    private async Task LoadPointTreeAsync()
    {
        try
        {
            var tree = await _treeService.GetTreeAsync();
            // Clearing first leaves only this tree's nodes in the roots list and the id map.
            _allRootNodes.Clear();
            _nodeMap.Clear();
            foreach (var root in tree)
            {
                _allRootNodes.Add(root);
                RegisterNode(root);
            }

            // 加载每个考点的已出题题目数量
            var countMap = await _treeService.GetQuestionCountByPointAsync();
            // Counts are filled on the source nodes before the display tree is built from them.
            FillNodeCounts(_allRootNodes, countMap);

            RebuildDisplayTree();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "智能组卷加载考点树失败");
        }
    }

    private async Task LoadParametersAsync()
    {
        try
        {
            var types = await _parameterService.GetEnabledTypesAsync();
            // The two lookups run one after the other.
            var origins = await _parameterService.GetEnabledOriginsAsync();

            QuestionTypes.Clear();
            foreach (var type in types)
            {
                // Every type starts at zero; GenerateAsync sends only types with a positive count.
                var item = new QuestionTypeCountItem
                {
                    Id = type.Id,
                    Name = type.Name ?? string.Empty,
                    Count = 0
                };
                // Keeps TotalQuestionCountText current as users change each count.
                item.PropertyChanged += OnQuestionTypeCountChanged;
                QuestionTypes.Add(item);
            }

            Origins.Clear();
            foreach (var origin in origins)
            {
                // Every origin starts selected, so generation draws from all origins until the
                // user deselects some.
                Origins.Add(new ManualPaperOriginOptionDto
                {
                    Id = origin.Id,
                    Name = origin.Name,
                    IsSelected = true
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "智能组卷加载题型/来源字典失败");
        }
    }

    private void OnQuestionTypeCountChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to other item properties do not affect the total.
        if (e.PropertyName == nameof(QuestionTypeCountItem.Count))
        {
            OnPropertyChanged(nameof(TotalQuestionCountText));
        }
    }

    partial void OnPointSearchTextChanged(string value)
    {
        // Called by the generated PointSearchText setter, so every edit of the search text
        // rebuilds the whole display tree.
        RebuildDisplayTree();
    }

    private void RegisterNode(TestPointTreeNodeDto node)
    {
        _nodeMap[node.Id] = node;
        node.PropertyChanged += OnNodePropertyChanged;
        foreach (var child in node.Children)
        {
            RegisterNode(child);
        }
    }

    private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores other properties, and ignores IsChecked changes made by the cascade itself.
        if (e.PropertyName != nameof(TestPointTreeNodeDto.IsChecked) || _isSyncing)
        {
            return;
        }

        if (sender is not TestPointTreeNodeDto node)
        {
            return;
        }

        // For example, checking a parent checks all of its descendants, and then each ancestor is
        // recomputed. The finally block resets the flag even if a setter throws.
        _isSyncing = true;
        try
        {
            SetChildrenChecked(node, node.IsChecked);
            UpdateAncestors(node);
        }
        finally
        {
            _isSyncing = false;
        }

        // Raised once per change made by the user, not once per node touched by the cascade.
        OnPropertyChanged(nameof(CheckedPointCountText));
    }

    private static void SetChildrenChecked(TestPointTreeNodeDto node, bool value)
    {
        foreach (var child in node.Children)
        {
            child.IsChecked = value;
            SetChildrenChecked(child, value);
        }
    }

    private void UpdateAncestors(TestPointTreeNodeDto node)
    {
        var parent = GetParent(node);
        while (parent is not null)
        {
            // A parent is checked only when it has children and all of them are checked. For
            // example, with 2 of 3 children checked the parent becomes unchecked. Because
            // _isSyncing suppresses the handler, unchecking that parent does not clear its other
            // children.
            parent.IsChecked = parent.Children.Count > 0 && parent.Children.All(c => c.IsChecked);
            parent = GetParent(parent);
        }
    }

    private TestPointTreeNodeDto? GetParent(TestPointTreeNodeDto node)
        => _nodeMap.TryGetValue(node.ParentId, out var parent) ? parent : null;

    private void RebuildDisplayTree()
    {
        // A null or whitespace-only search text counts as no keyword and shows the full tree.
        var keyword = PointSearchText?.Trim() ?? string.Empty;
        var hasKeyword = keyword.Length > 0;

        // Wrappers are created fresh on every rebuild, so expansion state from earlier wrappers is
        // not kept.
        Nodes.Clear();
        foreach (var root in _allRootNodes)
        {
            if (hasKeyword)
            {
                if (TryBuildFilteredNode(root, keyword, out var filtered) && filtered is not null)
                {
                    Nodes.Add(filtered);
                }
            }
            else
            {
                if (TryBuildFullNode(root, out var full) && full is not null)
                {
                    Nodes.Add(full);
                }
            }
        }
    }

    /// <summary>
    /// Always returns true, wrapping every descendant of the source node.
    /// </summary>
    private static bool TryBuildFullNode(TestPointTreeNodeDto source, out TestPointFilterNode? node)
    {
        node = new TestPointFilterNode(source);
        foreach (var child in source.Children)
        {
            if (TryBuildFullNode(child, out var childNode) && childNode is not null)
            {
                node.Children.Add(childNode);
            }
        }

        return true;
    }

    private static bool TryBuildFilteredNode(TestPointTreeNodeDto source, string keyword, out TestPointFilterNode? node)
    {
        // Case-insensitive substring match; for example, keyword "ab" matches "xAbc", and a null
        // NodeText matches nothing.
        var selfMatch = (source.NodeText ?? string.Empty).Contains(keyword, StringComparison.OrdinalIgnoreCase);
        var childNodes = new List<TestPointFilterNode>();
        var anyChildMatch = false;
        foreach (var child in source.Children)
        {
            if (TryBuildFilteredNode(child, keyword, out var childNode) && childNode is not null)
            {
                anyChildMatch = true;
                childNodes.Add(childNode);
            }
        }

        // A node is kept when it matches itself or has a kept descendant. Children that match
        // nothing, and have no matching descendants, are dropped, even under a matching parent.
        if (!selfMatch && !anyChildMatch)
        {
            node = null;
            return false;
        }

        // Expanded only when a descendant matched, so the deeper matches are visible.
        node = new TestPointFilterNode(source) { IsExpanded = anyChildMatch };
        foreach (var childNode in childNodes)
        {
            node.Children.Add(childNode);
        }

        return true;
    }

    /// <summary>递归为树节点填充已出题数量。</summary>
    private static void FillNodeCounts(List<TestPointTreeNodeDto> nodes, Dictionary<long, int> map)
    {
        foreach (var node in nodes)
        {
            // Only leaves get a count. For example, a leaf with id 7 and map entry 7→12 gets 12, a
            // leaf with no entry gets 0, and every non-leaf gets null.
            node.ValidQuestionCount = node.Children.Count == 0
                ? map.GetValueOrDefault(node.Id, 0)
                : null;

            FillNodeCounts([.. node.Children], map);
        }
    }

    [RelayCommand]
    private void IncreaseCount(QuestionTypeCountItem? item)
    {
        // Caps the count at MaxCount; a press at the limit changes nothing.
        if (item is null || item.Count >= QuestionTypeCountItem.MaxCount)
        {
            return;
        }

        item.Count++;
    }

    [RelayCommand]
    private void DecreaseCount(QuestionTypeCountItem? item)
    {
        // Keeps counts from going below zero.
        if (item is null || item.Count <= 0)
        {
            return;
        }

        item.Count--;
    }

    [RelayCommand]
    private void ClearPointSearch()
    {
        // Setting this rebuilds Nodes through OnPointSearchTextChanged, so the collapse below acts
        // on the fresh full tree.
        PointSearchText = string.Empty;
        CollapseAll(Nodes);
    }

    private static void CollapseAll(IEnumerable<TestPointFilterNode> nodes)
    {
        foreach (var node in nodes)
        {
            node.IsExpanded = false;
            CollapseAll(node.Children);
        }
    }

    [RelayCommand]
    private async Task GenerateAsync()
    {
        // The checks run in order (points, then types, then origins); the first one that fails
        // shows a warning and returns before any busy state is set.
        var testPointIds = GetCheckedPointIds();
        if (testPointIds.Count == 0)
        {
            ShowMessage("请至少选择一个考点。", MessageKind.Warning, "提示");
            return;
        }

        var countByType = QuestionTypes
            .Where(t => t.Count > 0)
            .ToDictionary(t => t.Id, t => t.Count);
        if (countByType.Count == 0)
        {
            ShowMessage("请至少为一种题型设置题量。", MessageKind.Warning, "提示");
            return;
        }

        var origins = Origins.Where(o => o.IsSelected).Select(o => o.Id).ToList();
        if (origins.Count == 0)
        {
            ShowMessage("请至少选择一个题目来源。", MessageKind.Warning, "提示");
            return;
        }

        var request = new IntelligentPaperRequest
        {
            TestPointIds = testPointIds,
            QuestionCountByType = countByType,
            TestQuestionOrginIds = origins,
            UseFrequency = UseFrequency,
            DifficultyValue = DifficultyValue,
            TargetFitness = TargetFitness
        };

        // Cancels and disposes the previous run's source before creating the token for this run.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var cancellationToken = _cts.Token;

        IsGenerating = true;
        IsBusy = true;
        ProgressText = "正在检索符合条件的题目……";

        try
        {
            // Progress<T> posts its callback to the context captured when it is created, so
            // ProgressText is updated on the UI thread.
            var progress = new Progress<GeneticAlgorithmProgress>(p =>
                ProgressText = $"正在迭代计算：第 {p.Generation} / {p.MaxGenerations} 代，当前最优适应度 {p.BestFitness:0.#}");

            var result = await _intelligentPaperService.GenerateAsync(request, progress, cancellationToken);

            // An unsuccessful result shows the service's own message as a warning, and no preview
            // is offered.
            if (!result.Success)
            {
                ProgressText = "生成结束：未达到目标适应度";
                ShowMessage(result.Message, MessageKind.Warning, "生成结束");
                return;
            }

            ProgressText = $"生成完成：试卷难度 {result.AverageDifficulty:0.#}，适应度 {result.Fitness:0.#}";

            var questions = result.Questions;
            // The preview opens only if the user confirms. Its task is discarded, which is why
            // OpenPreviewWindowAsync handles its own errors.
            ShowConfirm(
                $"已生成符合要求的试卷，试卷难度值：{result.AverageDifficulty:0.#}，试卷适应度：{result.Fitness:0.#}，是否预览试卷？",
                "生成成功",
                () => _ = OpenPreviewWindowAsync(questions));
        }
        catch (OperationCanceledException)
        {
            // Cancellation updates only the progress text and shows no dialog.
            ProgressText = "已取消生成";
            _logger.LogInformation("智能组卷生成已被取消");
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException is treated as unmet constraints, and its message is shown
            // to the user as is.
            ProgressText = "生成失败：约束条件不满足";
            _logger.LogWarning(ex, "智能组卷约束条件不满足");
            ShowMessage(ex.Message, MessageKind.Warning, "提示");
        }
        catch (Exception ex)
        {
            ProgressText = "生成失败";
            _logger.LogError(ex, "智能组卷生成失败");
            ShowMessage($"生成试卷失败，请重试。\n{ex.Message}", MessageKind.Error, "错误");
        }
        finally
        {
            // Runs on every exit path from the try, including the early return after an
            // unsuccessful result.
            IsGenerating = false;
            IsBusy = false;
        }
    }

    private async Task OpenPreviewWindowAsync(IReadOnlyList<ManualPaperQuestionDto> questions)
    {
        // 先让出调度器，待消息窗口关闭后再打开预览窗体并加载内容。
        IsBusy = true;
        ProgressText = "正在准备预览试卷……";
        try
        {
            // Render priority lets pending rendering run first.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);

            var window = new PreviewPaperWindow(questions, false, "智能组卷");
            var owner = System.Windows.Application.Current.MainWindow;
            // An owner is set only when a main window exists and is not the preview window itself.
            if (owner is not null && owner != window)
            {
                window.Owner = owner;
            }

            // Content is prepared before the dialog is shown, and IsBusy is cleared so the busy
            // state does not stay on during the modal dialog.
            await window.PrepareAsync();
            IsBusy = false;
            // ShowDialog blocks until the preview closes, and only then is the progress text
            // updated.
            window.ShowDialog();
            ProgressText = "预览已关闭，可调整条件后重新生成试卷";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "智能组卷打开预览试卷窗体失败");
            ShowMessage("打开预览试卷失败，请重试。", MessageKind.Error, "错误");
        }
        finally
        {
            // Also clears the busy state when preparing or opening the window throws.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ConfirmMessage()
    {
        // The action is captured and cleared, and the dialog closed, before it runs. It therefore
        // runs at most once, and any dialog it opens stays open.
        var action = _confirmAction;
        _confirmAction = null;
        IsConfirmMode = false;
        IsMessageOpen = false;
        action?.Invoke();
    }

    [RelayCommand]
    private void CancelMessage()
    {
        _confirmAction = null;
        IsConfirmMode = false;
        IsMessageOpen = false;
    }

    private void ShowMessage(string text, MessageKind kind, string title)
    {
        // A plain message discards any pending confirm action.
        _confirmAction = null;
        IsConfirmMode = false;
        MessageText = text;
        MessageKind = kind;
        MessageTitle = title;
        IsMessageOpen = true;
    }

    private void ShowConfirm(string text, string title, Action onConfirm)
    {
        // The message kind is fixed to Info for confirmations.
        _confirmAction = onConfirm;
        IsConfirmMode = true;
        MessageText = text;
        MessageKind = MessageKind.Info;
        MessageTitle = title;
        IsMessageOpen = true;
    }

    private List<long> GetCheckedPointIds()
    {
        var ids = new List<long>();
        // Walks the source tree, not the filtered Nodes, so checked points hidden by a search are
        // still sent. Parents and leaves are both included; for example, a checked parent with two
        // checked leaves yields 3 ids.
        CollectCheckedIds(_allRootNodes, ids);
        return ids;
    }

    private static void CollectCheckedIds(List<TestPointTreeNodeDto> nodes, List<long> ids)
    {
        foreach (var node in nodes)
        {
            if (node.IsChecked)
            {
                ids.Add(node.Id);
            }

            // The spread copies Children into the List this method takes, which then recurses
            // depth-first.
            CollectCheckedIds([.. node.Children], ids);
        }
    }
}
