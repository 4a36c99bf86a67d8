/*
 * Backs the manual paper-building page. InitializeAsync loads the test-point tree and the type and
 * origin dictionaries. Checking tree nodes cascades down to children and up to ancestors.
 * SearchAsync sends the checked point ids, selected type, selected origins and difficulty range to
 * the service and fills Items, which is shown three at a time through the fixed PageSlots while
 * each page's question HTML is generated in the background. Questions toggled into the basket are
 * tracked by id in _basketIds so that later search results show the right button state, and basket
 * statistics are rebuilt on every toggle. The basket feeds the modal preview window, and the
 * answer window binds back to this view model for its HTML path and loading flag.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.App.Views;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 人工组卷 ViewModel
/// 左侧：考点树（Tree.xaml 样式）
/// 右侧：试题篮
/// </summary>
public partial class ManualPaperViewModel : ViewModelBase
{
    private readonly IManualPaperService       _manualPaperService;
    private readonly IQuestionParameterService _parameterService;
    private readonly ITestPointTreeService     _treeService;
    private readonly IQuestionAuditHtmlService _htmlService;
    private readonly ILogger<ManualPaperViewModel> _logger;

    // ── 考点树 ──────────────────────────────────────────────────────────────

    /// <summary>根节点列表（对应 Tree.xaml 的 ObservableCollection&lt;ItemViewModel&gt;）</summary>
    public ObservableCollection<TestPointTreeNodeDto> Nodes { get; } = new();

    /// <summary>节点 Id → DTO 映射，用于快速查找父节点</summary>
    private readonly Dictionary<long, TestPointTreeNodeDto> _nodeMap = new();

    /// <summary>防止 IsChecked 事件重入</summary>
    private bool _isSyncing;

    /// <summary>防止 InitializeAsync 被重复触发导致控件尚未绑定数据时就 clear</summary>
    private bool _initialized;

    // ── 题型 ─────────────────────────────────────────────────────────────────

    public ObservableCollection<QuestionParameterItemDto> Types { get; } = new();

    /// <summary>
    /// Must be chosen before SearchAsync runs; the options come from Types, which stays empty until
    /// InitializeAsync has loaded the dictionaries.
    /// </summary>
    [ObservableProperty]
    private QuestionParameterItemDto? _selectedType;

    // ── 分页 ─────────────────────────────────────────────────────────────────

    private const int PageSize = 3;

    /// <summary>
    /// Computed as the ceiling of Items.Count / PageSize, and 0 when there are no results; for
    /// example, 7 results give 3 pages.
    /// </summary>
    [ObservableProperty]
    private int _totalPages;

    [ObservableProperty]
    private bool _canPreviousPage;

    [ObservableProperty]
    private bool _canNextPage;

    /// <summary>页切换版本号；HTML 预生成为异步后台任务，换页时据此丢弃过期结果。</summary>
    private int _htmlLoadSeq;

    /// <summary>
    /// Computed from Items, so SearchAsync raises its change notification by hand after refilling
    /// the list.
    /// </summary>
    public string TotalCountText => $"共 {Items.Count} 道题目";

    /// <summary>
    /// Raised from OnCurrentPageChanged and OnTotalPagesChanged, since both of its inputs are
    /// generated properties.
    /// </summary>
    public string PageInfoText => TotalPages == 0 ? "0 / 0" : $"{CurrentPage} / {TotalPages}";

    // ── 检索结果与筛选 ────────────────────────────────────────────────────────

    public ObservableCollection<ManualPaperOriginOptionDto> Origins { get; } = new();

    [ObservableProperty]
    private bool _isSearching;
    [ObservableProperty]
    private int _basketTotalCount;

    [ObservableProperty]
    private double _basketAverageDifficulty;

    /// <summary>
    /// Kept inside 1–10 and strictly below MaxDifficulty by OnMinDifficultyChanged and
    /// OnMaxDifficultyChanged.
    /// </summary>
    [ObservableProperty]
    private double _minDifficulty = 1;

    [ObservableProperty]
    private double _maxDifficulty = 10;

    public ObservableCollection<ManualPaperQuestionDto> Items { get; } = new();

    /// <summary>
    /// 当前页所在槽位（固定 3 个，第 N 页含 1-3 题 / 4-6 题 / 7-9 题，不足以空槽占位）。
    /// 页面绑定到该集合。
    /// </summary>
    public ObservableCollection<ManualPaperQuestionDto> PageSlots { get; } = new()
    {
        new ManualPaperQuestionDto { HasContent = false },
        new ManualPaperQuestionDto { HasContent = false },
        new ManualPaperQuestionDto { HasContent = false }
    };

    /// <summary>
    /// One-based page number; LoadCurrentPage turns it into the item offset (CurrentPage - 1) *
    /// PageSize.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private bool _isEmpty = true;

    /// <summary>
    /// Holds the question instances that were toggled in. Removal matches on TestQuestionId rather
    /// than on the reference.
    /// </summary>
    public ObservableCollection<ManualPaperQuestionDto> BasketItems { get; } = new();
    public ObservableCollection<BasketTypeStatItem> BasketTypeStats { get; } = new();

    /// <summary>已加入试题篮的题目 Id 集合（用于按钮状态）</summary>
    private readonly HashSet<long> _basketIds = new();

    // ── 对话框 ────────────────────────────────────────────────────────────────

    [ObservableProperty]
    private bool _isMessageOpen;

    [ObservableProperty]
    private string _messageTitle = string.Empty;

    [ObservableProperty]
    private string _messageText = string.Empty;

    [ObservableProperty]
    private MessageKind _messageKind;

    // ── 构造函数 ──────────────────────────────────────────────────────────────

    public ManualPaperViewModel(
        IManualPaperService manualPaperService,
        IQuestionParameterService parameterService,
        ITestPointTreeService treeService,
        IQuestionAuditHtmlService htmlService,
        ILogger<ManualPaperViewModel> logger)
    {
        _manualPaperService = manualPaperService;
        _parameterService   = parameterService;
        _treeService        = treeService;
        _htmlService        = htmlService;
        _logger             = logger;

        Title = "人工组卷";
    }

    // ── 初始化 ────────────────────────────────────────────────────────────────

    /// <summary>
    /// 加载考点树及字典数据，由主窗体在导航到本页时调用。
    /// 幂等：_initialized 保证只加载一次（考点树加载失败时除外，下次进入重新加载）。
    /// </summary>
    public async Task InitializeAsync()
    {
        // The flag is set before anything is awaited, so a second call made while loading is still
        // in progress returns at once instead of clearing the tree a second time.
        if (_initialized) return;
        _initialized = true;
        // Tree and dictionaries load concurrently; each loader catches its own errors, so one
        // failing does not stop the other.
        await Task.WhenAll(LoadPointTreeAsync(), LoadParametersAsync());
    }

    private async Task LoadPointTreeAsync()
    {
        try
        {
            var roots = await _treeService.GetTreeAsync();
            // Clearing happens only after the fetch succeeds, so a failed reload leaves the
            // previous tree on screen.
            Nodes.Clear();
            _nodeMap.Clear();
            foreach (var root in roots)
            {
                Nodes.Add(root);
                RegisterNode(root);
            }
            // 树加载后以一次批量查询获取各最末级知识点的有效题数，填充到各最末级节点
            var countByPoint = await _treeService.GetQuestionCountByPointAsync();
            FillValidQuestionCount(countByPoint);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载考点树失败");
            // Cleared so the next visit to the page loads the tree again.
            _initialized = false;
            ShowMessage("加载考点树失败，请重试。", MessageKind.Error, "错误");
        }
    }

    private async Task LoadParametersAsync()
    {
        try
        {
            var types   = await _parameterService.GetEnabledTypesAsync();
            var origins = await _parameterService.GetEnabledOriginsAsync();

            Types.Clear();
            Origins.Clear();

            foreach (var t in types) Types.Add(t);
            foreach (var o in origins)
                Origins.Add(new ManualPaperOriginOptionDto { Id = o.Id, Name = o.Name });
        }
        catch (Exception ex)
        {
            // A failure here is only logged; no message is shown and _initialized stays set.
            _logger.LogError(ex, "加载题型/来源字典失败");
        }
    }

    // ── 节点注册 ─────────────────────────────────────────────────────────────

    /// <summary>递归将节点及其子节点注册到 _nodeMap，并挂载勾选联动</summary>
    private void RegisterNode(TestPointTreeNodeDto node)
    {
        _nodeMap[node.Id] = node;
        // Every node, at every depth, gets this handler, so a check on any level drives the
        // cascade in OnNodePropertyChanged.
        node.PropertyChanged += OnNodePropertyChanged;
        foreach (var child in node.Children)
            RegisterNode(child);
    }

    // ── 勾选联动 ─────────────────────────────────────────────────────────────

    private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The cascade itself sets IsChecked on children and ancestors; while _isSyncing is true
        // those nested notifications are ignored, so only the node the user changed drives
        // propagation.
        if (e.PropertyName != nameof(TestPointTreeNodeDto.IsChecked) || _isSyncing) return;
        if (sender is not TestPointTreeNodeDto node) return;

        _isSyncing = true;
        try
        {
            // Downward first, then upward. Checking a parent checks its whole subtree, and
            // unchecking a node unchecks every ancestor above it.
            SetChildrenChecked(node, node.IsChecked);
            UpdateAncestors(node);
        }
        finally
        {
            _isSyncing = false;
        }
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
            // A parent is checked only when all of its children are. With children A and B,
            // checking A leaves the parent unchecked; checking B as well checks it. A childless
            // parent is never set to checked here.
            parent.IsChecked = parent.Children.Count > 0
                && parent.Children.All(static c => c.IsChecked);
            parent = GetParent(parent);
        }
    }

    private TestPointTreeNodeDto? GetParent(TestPointTreeNodeDto node)
        => _nodeMap.TryGetValue(node.ParentId, out var parent) ? parent : null;

    // ── 检索 ─────────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Checked parents are included along with their descendants, so a fully checked branch
        // sends every id in it.
        var pointIds = GetCheckedPointIds();
        if (pointIds.Count == 0)
        {
            ShowMessage("请至少选择一个考点。", MessageKind.Warning, "提示");
            return;
        }
        if (SelectedType is null)
        {
            ShowMessage("请选择题目题型。", MessageKind.Warning, "提示");
            return;
        }

        // An empty origin list is still sent when no origin is selected.
        var originIds = Origins.Where(static o => o.IsSelected).Select(static o => o.Id).ToList();

        IsSearching = true;
        try
        {
            var request = new ManualPaperSearchRequestDto
            {
                TestPointIds        = pointIds,
                TestQuestionTypeId  = SelectedType.Id,
                TestQuestionOrginIds = originIds,
                MinDifficulty       = MinDifficulty,
                MaxDifficulty       = MaxDifficulty
            };

            var result = await _manualPaperService.SearchAsync(request);
            Items.Clear();
            foreach (var question in result.Questions)
            {
                // Search results are new instances, so their basket state is restored from the id
                // set rather than carried over from earlier results.
                question.IsInBasket = _basketIds.Contains(question.TestQuestionId);
                Items.Add(question);
            }

            IsEmpty = Items.Count == 0;
            if (IsEmpty)
                ShowMessage("当前检索条件未能找到符合要求的题目，请修改检索条件！", MessageKind.Info, "提示");

            OnPropertyChanged(nameof(TotalCountText));
            TotalPages  = Items.Count == 0 ? 0 : (int)Math.Ceiling(Items.Count / (double)PageSize);
            // Every search starts again at page 1, whatever page was showing before.
            CurrentPage = 1;
            LoadCurrentPage();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "人工组卷检索失败");
            ShowMessage("检索失败，请重试。\n" + ex.Message, MessageKind.Error, "错误");
        }
        finally
        {
            IsSearching = false;
        }
    }
    [RelayCommand]
    private void PreviousPage()
    {
        // The guards match CanPreviousPage and CanNextPage, so a command invoked while disabled
        // changes nothing.
        if (CurrentPage <= 1) return;
        CurrentPage--;
        LoadCurrentPage();
    }

    [RelayCommand]
    private void NextPage()
    {
        if (CurrentPage >= TotalPages) return;
        CurrentPage++;
        LoadCurrentPage();
    }

    private void LoadCurrentPage()
    {
        CanPreviousPage = CurrentPage > 1;
        CanNextPage     = CurrentPage < TotalPages;

        // The sequence is bumped before the slots change, so HTML requests still pending for the
        // previous page see a newer number and drop their result.
        var seq   = ++_htmlLoadSeq;
        var skip  = (CurrentPage - 1) * PageSize;
        for (var i = 0; i < PageSize; i++)
        {
            var index = skip + i;
            // On a last page that is only partly full, the missing positions get placeholder DTOs.
            // For example, with 7 results, page 3 starts at index 6: slot 0 holds item 6, and
            // slots 1 and 2 are empty placeholders.
            PageSlots[i] = index < Items.Count ? Items[index] : new ManualPaperQuestionDto { HasContent = false };
        }
        // Not awaited, so paging returns immediately; the results arrive on the slot objects as
        // the generation finishes.
        _ = LoadCurrentPageHtmlsAsync(seq);
    }

    /// <summary>后台并行预生成当前页每题的预览 HTML。</summary>
    private async Task LoadCurrentPageHtmlsAsync(int seq)
    {
        // Placeholder slots are skipped, so only real questions are sent to the HTML service.
        await Task.WhenAll(PageSlots
            .Where(static slot => slot.HasContent)
            .Select(slot => LoadQuestionHtmlAsync(slot, seq)));
    }

    private async Task LoadQuestionHtmlAsync(ManualPaperQuestionDto slot, int seq)
    {
        // Slots hold the same objects as Items, so a path produced on an earlier visit to this
        // page is reused and no new request is made.
        if (slot.QuestionHtmlPath != null) return;
        try
        {
            var html = await _htmlService.EnsureHtmlsAsync(slot.TestQuestionId);
            // Only the newest page load may write a result; a stale response is dropped.
            if (seq != _htmlLoadSeq) return;
            slot.QuestionHtmlPath = html.QuestionHtmlPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载题目 HTML 失败：TestQuestionId={Id}", slot.TestQuestionId);
            if (seq == _htmlLoadSeq) slot.QuestionHtmlPath = null;
        }
    }

    // ── 试题篮 ────────────────────────────────────────────────────────────────

    [RelayCommand]
    private void ToggleBasket(ManualPaperQuestionDto? question)
    {
        if (question is null) return;

        // Adds the question when its id is absent and removes it when present, so the same command
        // serves both the add and the remove buttons.
        if (_basketIds.Contains(question.TestQuestionId))
        {
            _basketIds.Remove(question.TestQuestionId);
            question.IsInBasket = false;

            // The basket and the result list may hold different instances than the one toggled
            // (e.g. after a new search), so they are matched by id rather than by reference.
            foreach (var item in Items.Where(i => i.TestQuestionId == question.TestQuestionId))
                item.IsInBasket = false;
            var basketItem = BasketItems.FirstOrDefault(b => b.TestQuestionId == question.TestQuestionId);
            if (basketItem is not null) BasketItems.Remove(basketItem);
        }
        else
        {
            _basketIds.Add(question.TestQuestionId);
            question.IsInBasket = true;

            // Only the clicked instance is marked; other result instances with the same id get
            // their state from _basketIds on the next search.
            BasketItems.Add(question);
        }

        // Called after both branches, so the count, average and per-type tallies always reflect
        // the current BasketItems.
        RecalculateBasketStats();
    }

    [RelayCommand]
    private async Task PreviewPaper()
    {
        if (BasketItems.Count == 0)
        {
            ShowMessage("试题篮为空，请先添加题目。", MessageKind.Warning, "提示");
            return;
        }

        IsBusy = true;
        try
        {
            // 仅让出一个 Dispatcher 帧，使命令状态与忙碌层先绘制
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);

            // The window receives a snapshot list, so basket changes made later do not reach a
            // window that is already open.
            var questions = BasketItems.ToList();
            var window = new PreviewPaperWindow(questions, skipFinalizeExport: false);

            // 预览窗体模态居中到组卷主窗体
            if (Application.Current.MainWindow is { } owner && !ReferenceEquals(owner, window))
                window.Owner = owner;

            await window.PrepareAsync();

            // 数据装配好后，关闭忙碌层再阻塞显示预览窗体
            IsBusy = false;
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "打开预览试卷窗体失败");
            ShowMessage("打开预览试卷失败，请重试。", MessageKind.Error, "错误");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── 试题篮"答案"：查看题目解析 ────────────────────────────────

    [ObservableProperty]
    private bool _isAnswerLoading;

    [ObservableProperty]
    private string? _currentAnswerHtmlPath;

    [ObservableProperty]
    private string? _currentAnswerQuestionNo;

    [RelayCommand]
    private async Task ViewAnswerAsync(ManualPaperQuestionDto? question)
    {
        if (question is null) return;

        // The shared answer properties are reset before the window opens, so it first shows the
        // loading state and this question's number rather than the previous answer.
        IsAnswerLoading       = true;
        CurrentAnswerHtmlPath = null;
        CurrentAnswerQuestionNo = question.QuestionNo;

        // The window binds to this view model and is shown without blocking; it picks up
        // CurrentAnswerHtmlPath once the load below completes.
        var window = new AnswerPreviewWindow { DataContext = this };
        if (Application.Current.MainWindow is { } owner && !ReferenceEquals(owner, window))
            window.Owner = owner;
        window.Show();

        try
        {
            var html = await _htmlService.EnsureHtmlsAsync(question.TestQuestionId);
            CurrentAnswerHtmlPath = html.AnswerHtmlPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载答案 HTML 失败：TestQuestionId={Id}", question.TestQuestionId);
            ShowMessage("答案预览加载失败，请重试。", MessageKind.Error, "错误");
        }
        finally
        {
            IsAnswerLoading = false;
        }
    }

    [RelayCommand]
    private void CloseMessage() => IsMessageOpen = false;
    private void ShowMessage(string text, MessageKind kind, string title)
    {
        // The text, kind and title are set before IsMessageOpen, so the dialog already has its
        // content when it opens.
        MessageText = text;
        MessageKind = kind;
        MessageTitle = title;
        IsMessageOpen = true;
    }

    // ── 工具方法 ──────────────────────────────────────────────────────────────

    /// <summary>收集所有已勾选的知识点 Id</summary>
    private List<long> GetCheckedPointIds()
    {
        var result = new List<long>();
        CollectCheckedIds(Nodes, result);
        return result;
    }

    /// <summary>
    /// A depth-first walk that adds each checked node before descending into its children, at every
    /// level.
    /// </summary>
    private static void CollectCheckedIds(
        IEnumerable<TestPointTreeNodeDto> nodes, List<long> ids)
    {
        foreach (var node in nodes)
        {
            if (node.IsChecked)
                ids.Add(node.Id);
            CollectCheckedIds(node.Children, ids);
        }
    }
    /// <summary>
    /// 将统计的有效题数填充到各最末级知识点节点。
    /// </summary>
    private void FillValidQuestionCount(Dictionary<long, int> countByPoint)
    {
        FillNodeCounts(Nodes, countByPoint);
    }

    /// <summary>递归填充各层级节点的有效题数：最末级节点取统计值，非最末级节点题数保持为空</summary>
    private static void FillNodeCounts(
        IEnumerable<TestPointTreeNodeDto> nodes,
        Dictionary<long, int> map)
    {
        foreach (var node in nodes)
        {
            // Leaf nodes absent from the count map get 0 rather than null; non-leaf nodes are set
            // to null so they show no count.
            node.ValidQuestionCount = node.Children.Count == 0
                ? map.GetValueOrDefault(node.Id, 0)
                : null;
            FillNodeCounts(node.Children, map);
        }
    }

    private void RecalculateBasketStats()
    {
        BasketTotalCount = BasketItems.Count;
        BasketAverageDifficulty = BasketItems.Count == 0
            ? 0
            : BasketItems.Average(static b => b.DifficultyValue);
        OnPropertyChanged(nameof(BasketAverageDifficultyText));

        var stats = BasketItems
            .GroupBy(static b => string.IsNullOrWhiteSpace(b.QuestionTypeName)
                ? "未分类"
                : b.QuestionTypeName)
            .OrderBy(static g => g.Key, StringComparer.Ordinal)
            .Select(static g => new BasketTypeStatItem
            {
                TypeName = g.Key,
                Count = g.Count()
            })
            .ToList();

        BasketTypeStats.Clear();
        foreach (var item in stats)
            BasketTypeStats.Add(item);
    }

    public string BasketAverageDifficultyText =>
        BasketItems.Count == 0 ? "-" : BasketAverageDifficulty.ToString("0.0");

    partial void OnMinDifficultyChanged(double value)
    {
        // Keeps Max above Min. Moving Min to 6 while Max is 5 sets Max to 7. Moving Min to 10
        // makes Max 10, and then OnMaxDifficultyChanged pulls Min back to 9.
        if (MaxDifficulty <= value)
            MaxDifficulty = Math.Min(10, value + 1);
    }

    partial void OnMaxDifficultyChanged(double value)
    {
        // The mirror rule: moving Max to 2 while Min is 4 sets Min to 1. Because of the caps at 1
        // and 10, the two handlers always settle on Min below Max.
        if (MinDifficulty >= value)
            MinDifficulty = Math.Max(1, value - 1);
    }

    partial void OnCurrentPageChanged(int value)
    {
        OnPropertyChanged(nameof(PageInfoText));
    }

    partial void OnTotalPagesChanged(int value)
    {
        OnPropertyChanged(nameof(PageInfoText));
    }
}
