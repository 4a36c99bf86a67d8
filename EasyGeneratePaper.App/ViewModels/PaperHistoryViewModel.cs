/*
 * Drives a paged, filterable list of paper-generation history records for a WPF view. Keyword
 * edits are debounced and filter changes start a fresh search on page 1, while the paging commands
 * call the same private SearchAsync with a target page. Each search takes a sequence number, so
 * only the newest response updates the page state, the item list and the page buttons. Viewing a
 * record restores its questions through the history service and opens a modal preview window, and
 * failures are shown through the bound message properties. InitializeAsync must run first, because
 * the change handlers ignore edits before it.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.App.Views;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 组卷记录视图模型。
/// </summary>
public partial class PaperHistoryViewModel : ViewModelBase
{
    private readonly IPaperHistoryService _historyService;
    private readonly ILogger<PaperHistoryViewModel> _logger;

    /// <summary>
    /// Used both as the request page size and as the divisor when total pages are computed.
    /// </summary>
    private const int PageSize = 10;

    /// <summary>
    /// Holds the token source of the pending keyword debounce; each new keystroke cancels and
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _keywordDebounceCts;
    /// <summary>
    /// Incremented by every search, so a finished search can tell whether a newer one has started
    /// since.
    /// </summary>
    private int _searchSeq;
    /// <summary>
    /// Set once by InitializeAsync; until then Keyword and SelectedWay changes do not trigger
    /// searches.
    /// </summary>
    private bool _initialized;

    [ObservableProperty]
    private string _keyword = string.Empty;

    [ObservableProperty]
    private PaperHistoryWayFilter _selectedWay;

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalPages;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isMessageOpen;

    [ObservableProperty]
    private string _messageTitle = string.Empty;

    [ObservableProperty]
    private string _messageText = string.Empty;

    [ObservableProperty]
    private MessageKind _messageKind;

    public PaperHistoryViewModel(
        IPaperHistoryService historyService,
        ILogger<PaperHistoryViewModel> logger)
    {
        _historyService = historyService;
        _logger = logger;
        Title = "组卷记录";
    }

    public ObservableCollection<PaperHistoryListItemDto> Items { get; } = [];

    public ObservableCollection<PageNumberItem> PageNumbers { get; } = [];

    /// <summary>
    /// Raised again from OnTotalCountChanged and OnIsLoadingChanged, so the empty state stays
    /// hidden while a search is running.
    /// </summary>
    public bool HasNoData => !IsLoading && TotalCount == 0;

    public bool HasPreviousPage => CurrentPage > 1;

    public bool HasNextPage => CurrentPage < TotalPages;

    /// <summary>
    /// 首次进入时加载第一页数据。
    /// </summary>
    public async Task InitializeAsync()
    {
        // Makes repeat calls a no-op, so only the first call loads data.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        await SearchAsync();
    }

    /// <summary>
    /// 手动触发检索：立即检索，指定页码返回第 1 页。
    /// </summary>
    [RelayCommand]
    private async Task SearchAsync() => await SearchAsync(resetPage: true);

    [RelayCommand]
    private async Task PrevPageAsync()
    {
        if (CurrentPage <= 1)
        {
            return;
        }

        await SearchAsync(page: CurrentPage - 1);
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        if (CurrentPage >= TotalPages)
        {
            return;
        }

        await SearchAsync(page: CurrentPage + 1);
    }

    [RelayCommand]
    private async Task GoToPageAsync(int page)
    {
        // Ignores out-of-range targets and the current page; the -1 placeholder entry from
        // RebuildPageNumbers also stops here because it is below 1.
        if (page < 1 || page > TotalPages || page == CurrentPage)
        {
            return;
        }

        await SearchAsync(page: page);
    }

    [RelayCommand]
    private async Task ViewAsync(PaperHistoryListItemDto? item)
    {
        if (item == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(item.PaperData))
        {
            ShowMessage("该记录试卷数据为空，无法查看。", MessageKind.Warning, "提示");
            return;
        }

        IsBusy = true;
        try
        {
            // 还原试卷题目（题目库中可能已删除的题会被过滤）。
            await Dispatcher.Yield(DispatcherPriority.Render);
            var questions = await _historyService.RestoreQuestionsAsync(item.PaperData);
            if (questions.Count == 0)
            {
                IsBusy = false;
                ShowMessage("该试卷内题目均已不存在，无法查看。", MessageKind.Warning, "提示");
                return;
            }

            var previewWindow = new PreviewPaperWindow(questions, true);
            var mainWindow = Application.Current.MainWindow;
            // WPF rejects a window as its own owner, so the owner is set only when a different
            // main window exists.
            if (mainWindow is not null && mainWindow != previewWindow)
            {
                previewWindow.Owner = mainWindow;
            }

            await previewWindow.PrepareAsync();
            // ShowDialog blocks until the preview closes, so the busy flag is cleared first to
            // keep the indicator from staying up behind the modal.
            IsBusy = false;
            previewWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "打开组卷记录预览失败：HistoryId={Id}", item.Id);
            ShowMessage("打开试卷预览失败，请重试。", MessageKind.Error, "错误");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CloseMessage()
    {
        IsMessageOpen = false;
    }

    partial void OnKeywordChanged(string value)
    {
        if (!_initialized)
        {
            return;
        }

        // Cancelling the previous delay means only the last edit within 350 ms searches; typing
        // "abc" quickly gives one search, 350 ms after "c".
        _keywordDebounceCts?.Cancel();
        var cts = new CancellationTokenSource();
        _keywordDebounceCts = cts;

        // Fire-and-forget; cancellation is handled inside DebounceSearchAsync, and search errors
        // are handled inside SearchAsync.
        _ = DebounceSearchAsync(cts.Token);
    }

    private async Task DebounceSearchAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(350, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        await SearchAsync(resetPage: true);
    }

    partial void OnSelectedWayChanged(PaperHistoryWayFilter value)
    {
        if (!_initialized)
        {
            return;
        }

        _ = SearchAsync(resetPage: true);
    }

    partial void OnCurrentPageChanged(int value)
    {
        OnPropertyChanged(nameof(HasPreviousPage));
        OnPropertyChanged(nameof(HasNextPage));
    }

    partial void OnTotalPagesChanged(int value)
    {
        OnPropertyChanged(nameof(HasNextPage));
    }

    partial void OnTotalCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasNoData));
    }

    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(HasNoData));
    }

    private async Task SearchAsync(bool resetPage = false, int? page = null)
    {
        var seq = ++_searchSeq;
        // An explicit page wins, then a reset to page 1, then the current page; PrevPage on page 3
        // passes page 2.
        var targetPage = page ?? (resetPage ? 1 : CurrentPage);
        IsLoading = true;
        try
        {
            var result = await _historyService.SearchAsync(new PaperHistorySearchRequest
            {
                Keyword = Keyword,
                GeneratePaperWay = ToWayString(SelectedWay),
                PageIndex = targetPage,
                PageSize = PageSize,
            });

            // A newer search started while this one was awaiting, so this slower result is dropped
            // rather than overwriting newer data.
            if (seq != _searchSeq)
            {
                return;
            }

            // The page is committed only after a successful response, so a failed request leaves
            // CurrentPage unchanged.
            CurrentPage = targetPage;
            TotalCount = result.TotalCount;
            // For example, 23 records give Ceiling(2.3) = 3 pages; 0 records give 0 pages, which
            // empties the page list and makes HasNextPage false.
            TotalPages = result.TotalCount == 0
                ? 0
                : (int)Math.Ceiling(result.TotalCount / (double)PageSize);

            Items.Clear();
            foreach (var item in result.Items)
            {
                Items.Add(item);
            }

            RebuildPageNumbers();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检索组卷记录失败：Keyword={Keyword}, Way={Way}", Keyword, SelectedWay);
            // Only the newest search reports its error, since an older failure no longer matches
            // what the user asked for.
            if (seq == _searchSeq)
            {
                ShowMessage("检索组卷记录失败，请重试。", MessageKind.Error, "错误");
            }
        }
        finally
        {
            // IsLoading stays true while a newer search is still running.
            if (seq == _searchSeq)
            {
                IsLoading = false;
            }
        }
    }

    private void RebuildPageNumbers()
    {
        PageNumbers.Clear();

        if (TotalPages <= 0)
        {
            return;
        }

        // Seven or fewer pages are listed in full; otherwise pages 1 to 5, a -1 placeholder and
        // the last page are listed, so 12 pages give 1, 2, 3, 4, 5, -1, 12.
        if (TotalPages <= 7)
        {
            for (var i = 1; i <= TotalPages; i++)
            {
                PageNumbers.Add(new PageNumberItem { Number = i, IsCurrent = i == CurrentPage });
            }
            return;
        }

        for (var i = 1; i <= 5; i++)
        {
            PageNumbers.Add(new PageNumberItem { Number = i, IsCurrent = i == CurrentPage });
        }

        PageNumbers.Add(new PageNumberItem { Number = -1 });
        PageNumbers.Add(new PageNumberItem { Number = TotalPages, IsCurrent = CurrentPage == TotalPages });
    }

    /// <summary>
    /// Any value other than Manual or Intelligent yields null as the GeneratePaperWay of the
    /// request.
    /// </summary>
    private static string? ToWayString(PaperHistoryWayFilter way) => way switch
    {
        PaperHistoryWayFilter.Manual => "手动组卷",
        PaperHistoryWayFilter.Intelligent => "智能组卷",
        _ => null,
    };

    /// <summary>
    /// The text, kind and title are filled before the dialog opens, so it never shows the previous
    /// message.
    /// </summary>
    private void ShowMessage(string text, MessageKind kind, string title)
    {
        MessageText = text;
        MessageKind = kind;
        MessageTitle = title;
        IsMessageOpen = true;
    }
}
