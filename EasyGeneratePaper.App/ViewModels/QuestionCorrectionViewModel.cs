/*
 * Pages through question entries from the correction service, 15 per page, searching by question
 * number or content, and shows the selected entry's HTML previews and info panel. Setting
 * SelectedItem starts two independent background loads, and each drops any result that arrives
 * after the selection has moved on. Commands open the source document, rebuild one HTML preview,
 * reverse the audit or delete after a confirmation, then reload the current page. Change hooks
 * re-raise the computed properties and CanExecute states so the buttons follow the selection,
 * paging and busy flags. InitializeAsync loads the first page once.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 题目纠错页 ViewModel。
/// </summary>
/// <remarks>
/// 展示已入库的题目快照，支持只读预览、跳转改库、刷新 HTML、撤销审核与删除。审核数量变更后
/// 发送 <see cref="AuditCountChangedMessage"/> 请求主页刷新通知红点；删除后页面只需刷新当前页。
/// </remarks>
public partial class QuestionCorrectionViewModel : ViewModelBase
{
    /// <summary>
    /// Sent as the page size on every SearchPagedAsync call.
    /// </summary>
    private const int PageSize = 15;

    private readonly IQuestionCorrectionService _correctionService;
    private readonly IQuestionAuditHtmlService _htmlService;
    private readonly ILogger<QuestionCorrectionViewModel> _logger;
    /// <summary>
    /// Ticket counter for HTML loads: each LoadHtmlAsync bumps it and applies its result only if
    /// its captured value is still current. For example, selecting A takes ticket 1 and selecting B
    /// takes ticket 2; when A's load finishes, 1 != 2, so its paths are discarded.
    /// </summary>
    private int _htmlLoadSeq;
    /// <summary>
    /// Set by the first InitializeAsync call so that later calls skip the reload.
    /// </summary>
    private bool _initialized;

    /// <summary>题目纠错列表。</summary>
    public ObservableCollection<QuestionCorrectionItemDto> Items { get; } = [];

    /// <summary>当前选中项。</summary>
    [ObservableProperty]
    private QuestionCorrectionItemDto? _selectedItem;

    /// <summary>当前页码（从 1 开始）。</summary>
    [ObservableProperty]
    private int _pageIndex = 1;

    /// <summary>总页数。</summary>
    [ObservableProperty]
    private int _totalPages;

    /// <summary>总条数。</summary>
    [ObservableProperty]
    private int _totalCount;

    /// <summary>是否为空。</summary>
    [ObservableProperty]
    private bool _isEmpty;

    /// <summary>搜索模式下拉索引（0=按题目 ID，1=按题目内容）。</summary>
    [ObservableProperty]
    private int _searchModeIndex;

    /// <summary>搜索关键字。</summary>
    [ObservableProperty]
    private string _searchKeyword = string.Empty;

    /// <summary>题目预览 HTML 文件路径（空表示暂无文件）。</summary>
    [ObservableProperty]
    private string? _questionHtmlPath;

    /// <summary>解析预览 HTML 文件路径（空表示暂无文件）。</summary>
    [ObservableProperty]
    private string? _answerHtmlPath;

    /// <summary>选中题目的详细题目信息（用于右侧信息栏）。</summary>
    [ObservableProperty]
    private QuestionCorrectionInfoDto? _questionInfo;

    /// <summary>是否正在执行撤销/删除等异步操作。</summary>
    [ObservableProperty]
    private bool _isProcessing;

    /// <summary>题目 HTML 是否正在刷新中（显示加载动画）。</summary>
    [ObservableProperty]
    private bool _isQuestionRefreshing;

    /// <summary>解析 HTML 是否正在刷新中（显示加载动画）。</summary>
    [ObservableProperty]
    private bool _isAnswerRefreshing;

    /// <summary>删除确认弹窗是否可见。</summary>
    [ObservableProperty]
    private bool _isDeleteConfirmOpen;

    /// <summary>消息弹窗是否可见。</summary>
    [ObservableProperty]
    private bool _isMessageOpen;

    /// <summary>消息弹窗标题。</summary>
    [ObservableProperty]
    private string _messageTitle = string.Empty;

    /// <summary>消息弹窗内容。</summary>
    [ObservableProperty]
    private string _messageText = string.Empty;

    /// <summary>消息弹窗类型。</summary>
    [ObservableProperty]
    private MessageKind _messageKind;

    /// <summary>
    /// Only stores the services and sets the title; no data is loaded until InitializeAsync runs.
    /// </summary>
    public QuestionCorrectionViewModel(
        IQuestionCorrectionService correctionService,
        IQuestionAuditHtmlService htmlService,
        ILogger<QuestionCorrectionViewModel> logger)
    {
        _correctionService = correctionService;
        _htmlService = htmlService;
        _logger = logger;
        Title = "题目纠错";
    }

    #region 计算属性

    /// <summary>当前搜索模式。</summary>
    public QuestionCorrectionSearchMode SearchMode =>
        SearchModeIndex == 0 ? QuestionCorrectionSearchMode.QuestionNo : QuestionCorrectionSearchMode.QuestionContent;

    /// <summary>搜索框占位提示。</summary>
    public string SearchHint => SearchModeIndex == 0 ? "请输入题目编号..." : "请输入题目内容...";

    /// <summary>是否已选中某题。</summary>
    public bool HasSelectedItem => SelectedItem != null;

    /// <summary>是否有上一页。</summary>
    public bool HasPrevPage => PageIndex > 1;

    /// <summary>是否有下一页。</summary>
    public bool HasNextPage => TotalPages > 0 && PageIndex < TotalPages;

    /// <summary>页码状态文本。</summary>
    public string PageStatusText => TotalPages == 0 ? "第 0/0 页" : $"第 {PageIndex}/{TotalPages} 页";

    /// <summary>总条数文本。</summary>
    public string TotalCountText => $"共 {TotalCount} 道题目";

    /// <summary>操作按钮是否可用（有选中且不处理中）。</summary>
    public bool CanOperate => HasSelectedItem && !IsProcessing;

    /// <summary>编辑/刷新按钮是否可用（仅看对应 HTML 是否正在刷新）。</summary>
    public bool CanEditOrRefresh => HasSelectedItem && !IsQuestionRefreshing && !IsAnswerRefreshing;

    /// <summary>选中项或刷新状态改变时，同步刷新依赖它们的命令状态。</summary>
    private void RefreshEditOrRefreshCanExecute()
    {
        // CanEditOrRefresh is a computed property with no backing field, so bindings only see its
        // new value when it is raised by hand here.
        OnPropertyChanged(nameof(CanEditOrRefresh));
        EditCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
    }

    #endregion

    #region 初始化

    /// <summary>首次进入页面时加载第一页。</summary>
    public async Task InitializeAsync()
    {
        // A repeat call keeps the current page, search and selection instead of going back to page
        // 1.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        await LoadPageAsync(1).ConfigureAwait(true);
    }

    #endregion

    #region 数据加载

    /// <summary>
    /// Loads one page with the current SearchMode and SearchKeyword and replaces the list. The page
    /// index the service reports back is stored, not the one that was requested.
    /// </summary>
    private async Task LoadPageAsync(int pageIndex)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, which the bound properties and
            // Items set below rely on.
            var paged = await _correctionService
                .SearchPagedAsync(SearchMode, SearchKeyword, pageIndex, PageSize)
                .ConfigureAwait(true);

            PageIndex = paged.PageIndex;
            TotalCount = paged.TotalCount;
            TotalPages = paged.TotalPages;
            // Reflects only this page's items, so an empty page sets it even when TotalCount is
            // nonzero.
            IsEmpty = paged.Items.Count == 0;

            // Items is get-only, so it is refilled in place and the bound view keeps the same
            // collection instance.
            Items.Clear();
            foreach (var item in paged.Items)
            {
                Items.Add(item);
            }

            // Selecting the first row triggers OnSelectedItemChanged when the value differs, which
            // starts the HTML and info loads for it.
            SelectedItem = Items.Count > 0 ? Items[0] : null;
        }
        catch (Exception ex)
        {
            // On failure the list and counts are reset to empty, but PageIndex keeps its previous
            // value.
            _logger.LogError(ex, "加载题目纠错列表失败：PageIndex={PageIndex}", pageIndex);
            Items.Clear();
            SelectedItem = null;
            IsEmpty = true;
            TotalCount = 0;
            TotalPages = 0;
        }
    }

    /// <summary>
    /// Asks the HTML service for both preview paths of the selected question and shows them only if
    /// no newer load or selection change has happened meanwhile.
    /// </summary>
    private async Task LoadHtmlAsync()
    {
        var item = SelectedItem;
        if (item == null)
        {
            // A cleared selection also bumps the counter, so a load still running for the
            // previous item is dropped.
            _htmlLoadSeq++;
            QuestionHtmlPath = null;
            AnswerHtmlPath = null;
            return;
        }

        // The counter is captured before the await; the checks below compare against this value.
        var seq = ++_htmlLoadSeq;
        var id = item.TestQuestionId;

        // 先清空，避免切换选中时残留旧页面导致“内容错乱”
        QuestionHtmlPath = null;
        AnswerHtmlPath = null;

        try
        {
            var result = await _htmlService.EnsureHtmlsAsync(id).ConfigureAwait(true);
            // A newer load has started, so this result belongs to an earlier selection and must
            // not overwrite the newer one.
            if (seq != _htmlLoadSeq)
            {
                return;
            }

            QuestionHtmlPath = result.QuestionHtmlPath;
            AnswerHtmlPath = result.AnswerHtmlPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载题目 HTML 预览失败：TestQuestionId={Id}", id);
            // The paths are cleared only by the latest load, so a failing stale load can't blank a
            // newer preview.
            if (seq == _htmlLoadSeq)
            {
                QuestionHtmlPath = null;
                AnswerHtmlPath = null;
            }
        }
    }

    /// <summary>
    /// Fetches the right-panel info for the selected question. Staleness is judged by reference
    /// identity with SelectedItem rather than by a counter.
    /// </summary>
    private async Task LoadInfoAsync()
    {
        var item = SelectedItem;
        if (item == null)
        {
            QuestionInfo = null;
            return;
        }

        try
        {
            var info = await _correctionService.GetInfoAsync(item.TestQuestionId).ConfigureAwait(true);
            // The selection changed while this request was awaiting; the newer request sets the info.
            if (!ReferenceEquals(item, SelectedItem))
            {
                return;
            }

            QuestionInfo = info;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载题目信息失败：TestQuestionId={Id}", item.TestQuestionId);
            // A failure clears the panel only while the same item is still selected.
            if (ReferenceEquals(item, SelectedItem))
            {
                QuestionInfo = null;
            }
        }
    }

    #endregion

    #region 命令

    /// <summary>搜索。</summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        // Every search restarts at page 1 with the current mode and keyword.
        await LoadPageAsync(1).ConfigureAwait(true);
    }

    /// <summary>首页。</summary>
    [RelayCommand(CanExecute = nameof(HasPrevPage))]
    private async Task FirstPageAsync()
    {
        await LoadPageAsync(1).ConfigureAwait(true);
    }

    /// <summary>上一页。</summary>
    [RelayCommand(CanExecute = nameof(HasPrevPage))]
    private async Task PrevPageAsync()
    {
        // Enabled only when PageIndex > 1, so the requested index is at least 1.
        await LoadPageAsync(PageIndex - 1).ConfigureAwait(true);
    }

    /// <summary>下一页。</summary>
    [RelayCommand(CanExecute = nameof(HasNextPage))]
    private async Task NextPageAsync()
    {
        await LoadPageAsync(PageIndex + 1).ConfigureAwait(true);
    }

    /// <summary>末页。</summary>
    [RelayCommand(CanExecute = nameof(HasNextPage))]
    private async Task LastPageAsync()
    {
        // Enabled only when TotalPages > 0 and PageIndex < TotalPages.
        await LoadPageAsync(TotalPages).ConfigureAwait(true);
    }

    /// <summary>编辑（参数："题目" 或 "答案"）。</summary>
    [RelayCommand(CanExecute = nameof(CanEditOrRefresh))]
    private async Task EditAsync(string? kind)
    {
        // The kind argument accepts "题目"/"Question" or "答案"/"Answer"; any other value, or no
        // selection, makes the command do nothing.
        var item = SelectedItem;
        if (item == null || !TryParseKind(kind, out var fileKind))
        {
            return;
        }

        // A null path means the HTML service found no source file for this question and kind, so a
        // warning is shown instead.
        var path = _htmlService.GetSourceFilePath(item.TestQuestionId, fileKind);
        if (path == null)
        {
            ShowMessage("未找到可编辑的源文件（docx/doc）。", MessageKind.Warning, "提示");
            return;
        }

        try
        {
            // UseShellExecute makes the OS open the file with the program associated with its
            // type; an exception is caught below and shown as an error.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "打开源文件失败：{Path}", path);
            ShowMessage("打开文件失败，请检查系统是否已安装可打开 Word 文档的程序。\n" + ex.Message, MessageKind.Error, "错误");
        }
    }

    /// <summary>刷新（参数："题目" 或 "答案"）。</summary>
    [RelayCommand(CanExecute = nameof(CanEditOrRefresh))]
    private async Task RefreshAsync(string? kind)
    {
        var item = SelectedItem;
        if (item == null || !TryParseKind(kind, out var fileKind))
        {
            return;
        }

        var id = item.TestQuestionId;
        // Raising either refreshing flag disables Edit and Refresh for both kinds, because
        // CanEditOrRefresh checks both flags.
        SetRefreshing(fileKind, true);

        try
        {
            // 先清路径再重新生成，确保浏览器控件重新导航（避免缓存）
            SetHtmlPath(fileKind, null);

            // 实际转换可能较快，加一个极小延时确保 UI 上可以看到刷新动画
            await Task.Delay(150).ConfigureAwait(true);

            // Regenerates only the requested kind; the other preview keeps its current path.
            var newPath = await _htmlService.RefreshHtmlAsync(id, fileKind).ConfigureAwait(true);

            // The check compares by question id, not by reference, so a reloaded list that still
            // selects the same question keeps the refreshed result.
            if (SelectedItem == null || SelectedItem.TestQuestionId != id)
            {
                return; // 刷新过程中切换了选中项，丢弃
            }

            // A null result is shown as a failure, and the preview stays cleared.
            if (newPath == null)
            {
                ShowMessage("刷新失败：未找到源文件或转换失败。", MessageKind.Error, "错误");
                return;
            }

            SetHtmlPath(fileKind, newPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "刷新 HTML 失败：TestQuestionId={Id}, Kind={Kind}", id, fileKind);
            ShowMessage("刷新失败，请确认已关闭 Word/WPS 中打开的该文档后重试。\n" + ex.Message, MessageKind.Error, "错误");
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the buttons are re-enabled.
            SetRefreshing(fileKind, false);
        }
    }

    /// <summary>反向审核。</summary>
    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task ReverseAsync()
    {
        // Takes a snapshot of the selection so the id is stable even if the selection changes
        // during the await.
        var item = SelectedItem;
        if (item == null)
        {
            return;
        }

        IsProcessing = true;
        try
        {
            await _correctionService.ReverseAuditAsync(item.TestQuestionId).ConfigureAwait(true);
            // Sent only after the service call succeeds and before the list reloads; a failed
            // reversal sends nothing.
            WeakReferenceMessenger.Default.Send(new AuditCountChangedMessage());
            await RefreshAfterActionAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "撤销审核失败：TestQuestionId={Id}", item.TestQuestionId);
            ShowMessage("撤销审核失败，请重试。\n" + ex.Message, MessageKind.Error, "错误");
        }
        finally
        {
            // Clearing IsProcessing re-enables Reverse and Delete through OnIsProcessingChanged.
            IsProcessing = false;
        }
    }

    /// <summary>打开删除确认。</summary>
    [RelayCommand(CanExecute = nameof(CanOperate))]
    private void Delete()
    {
        // Only opens the confirmation dialog; ConfirmDeleteAsync does the actual deletion.
        if (SelectedItem == null)
        {
            return;
        }

        IsDeleteConfirmOpen = true;
    }

    /// <summary>确认删除。</summary>
    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // This command has no CanExecute guard, so the selection is checked here, and the dialog
        // is closed if nothing is selected.
        var item = SelectedItem;
        if (item == null)
        {
            IsDeleteConfirmOpen = false;
            return;
        }

        IsProcessing = true;
        try
        {
            // The second argument is passed as null.
            await _correctionService.DeleteAsync(item.TestQuestionId, null).ConfigureAwait(true);

            // The dialog closes only on success; on failure it stays open and the error message
            // appears over it.
            IsDeleteConfirmOpen = false;
            await RefreshAfterActionAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除题目失败：TestQuestionId={Id}", item.TestQuestionId);
            ShowMessage("删除题目失败，请重试。\n" + ex.Message, MessageKind.Error, "错误");
        }
        finally
        {
            IsProcessing = false;
        }
    }

    /// <summary>取消删除。</summary>
    [RelayCommand]
    private void CancelDelete()
    {
        IsDeleteConfirmOpen = false;
    }

    /// <summary>关闭消息弹窗。</summary>
    [RelayCommand]
    private void CloseMessage()
    {
        IsMessageOpen = false;
    }

    #endregion

    #region 辅助方法

    /// <summary>
    /// Fills the dialog text, kind and title before opening it, so the dialog never shows with
    /// stale content.
    /// </summary>
    private void ShowMessage(string text, MessageKind kind, string title)
    {
        MessageText = text;
        MessageKind = kind;
        MessageTitle = title;
        IsMessageOpen = true;
    }

    /// <summary>
    /// Maps a command parameter to a file kind. Unknown values return false, with kind set to
    /// Question only to satisfy the out parameter.
    /// </summary>
    private static bool TryParseKind(string? value, out QuestionFileKind kind)
    {
        switch (value)
        {
            case "题目":
            case "Question":
                kind = QuestionFileKind.Question;
                return true;
            case "答案":
            case "Answer":
                kind = QuestionFileKind.Answer;
                return true;
            default:
                kind = QuestionFileKind.Question;
                return false;
        }
    }

    /// <summary>
    /// Any kind other than Question goes to the answer preview.
    /// </summary>
    private void SetHtmlPath(QuestionFileKind kind, string? path)
    {
        if (kind == QuestionFileKind.Question)
        {
            QuestionHtmlPath = path;
        }
        else
        {
            AnswerHtmlPath = path;
        }
    }

    /// <summary>
    /// Same split as SetHtmlPath: the answer flag takes every non-Question kind.
    /// </summary>
    private void SetRefreshing(QuestionFileKind kind, bool value)
    {
        if (kind == QuestionFileKind.Question)
        {
            IsQuestionRefreshing = value;
        }
        else
        {
            IsAnswerRefreshing = value;
        }
    }

    /// <summary>
    /// Reloads the current page after a reverse or delete and steps back one page if that page came
    /// back empty. For example, with 16 items and 15 per page, removing the only item on page 2
    /// leaves page 2 empty, so page 1 is loaded instead.
    /// </summary>
    private async Task RefreshAfterActionAsync()
    {
        await LoadPageAsync(PageIndex).ConfigureAwait(true);
        if (Items.Count == 0 && PageIndex > 1)
        {
            await LoadPageAsync(PageIndex - 1).ConfigureAwait(true);
        }
    }

    #endregion

    #region 属性变更

    /// <summary>
    /// Re-raises the selection-based computed properties and CanExecute states, then starts the two
    /// preview loads, which run concurrently.
    /// </summary>
    partial void OnSelectedItemChanged(QuestionCorrectionItemDto? value)
    {
        OnPropertyChanged(nameof(HasSelectedItem));
        OnPropertyChanged(nameof(CanOperate));
        ReverseCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();

        // Fire-and-forget: both loaders catch and log their own exceptions, so the discarded tasks
        // never fault unobserved. Both drop a result that arrives after the selection has changed.
        _ = LoadHtmlAsync();
        _ = LoadInfoAsync();
    }

    /// <summary>
    /// The paging buttons depend on PageIndex, so their enabled state and the status text are
    /// refreshed here.
    /// </summary>
    partial void OnPageIndexChanged(int value)
    {
        OnPropertyChanged(nameof(HasPrevPage));
        OnPropertyChanged(nameof(HasNextPage));
        OnPropertyChanged(nameof(PageStatusText));
        FirstPageCommand.NotifyCanExecuteChanged();
        PrevPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        LastPageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// HasNextPage and PageStatusText also depend on TotalPages, so both page-index and total-page
    /// changes raise them.
    /// </summary>
    partial void OnTotalPagesChanged(int value)
    {
        OnPropertyChanged(nameof(HasNextPage));
        OnPropertyChanged(nameof(PageStatusText));
        NextPageCommand.NotifyCanExecuteChanged();
        LastPageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// TotalCountText is computed from TotalCount, so it is raised here.
    /// </summary>
    partial void OnTotalCountChanged(int value)
    {
        OnPropertyChanged(nameof(TotalCountText));
    }

    /// <summary>
    /// SearchHint and SearchMode are both derived from the index: 0 means question number and any
    /// other value means content.
    /// </summary>
    partial void OnSearchModeIndexChanged(int value)
    {
        OnPropertyChanged(nameof(SearchHint));
    }

    /// <summary>
    /// Only Reverse and Delete depend on IsProcessing; Edit and Refresh follow the refreshing flags
    /// instead.
    /// </summary>
    partial void OnIsProcessingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanOperate));
        ReverseCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The question and answer refreshing flags share one handler path, since CanEditOrRefresh
    /// reads both.
    /// </summary>
    partial void OnIsQuestionRefreshingChanged(bool value)
    {
        RefreshEditOrRefreshCanExecute();
    }

    partial void OnIsAnswerRefreshingChanged(bool value)
    {
        RefreshEditOrRefreshCanExecute();
    }

    #endregion
}
