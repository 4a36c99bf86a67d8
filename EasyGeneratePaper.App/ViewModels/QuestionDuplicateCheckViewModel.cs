/*
 * Drives a review screen that shows one pending similar-question pair at a time and lets the user
 * keep both questions or mark the pair as a duplicate. LoadNextAsync pulls the next pending item
 * from the review service. Each confirm command calls the service, broadcasts
 * PendingConfirmChangedMessage, then loads the next item. CurrentItem and IsProcessing together
 * decide whether both commands are enabled, and their change hooks re-raise every derived property
 * so the bound view stays in step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 题目查重 VM：单条相似题结果展示 + 确认操作
/// </summary>
public partial class QuestionDuplicateCheckViewModel : ViewModelBase
{
    /// <summary>
    /// Full ring length in the dash array. For example, a SimilaryValue of 0.95 gives 95, then 0.95
    /// × 396 = 376.2, so RingDashArray becomes "376.2, 396". The gap equal to the whole
    /// circumference stops the dash from repeating around the ring.
    /// </summary>
    private const double RingCircumference = 396.0;

    private readonly IQuestionDuplicateCheckReviewService _reviewService;
    private readonly ILogger<QuestionDuplicateCheckViewModel> _logger;

    /// <summary>当前展示的待确认相似题</summary>
    [ObservableProperty]
    private QuestionDuplicateReviewItemDto? _currentItem;

    /// <summary>是否正在处理中（防连点）</summary>
    [ObservableProperty]
    private bool _isProcessing;

    /// <summary>无待确认时展示空态</summary>
    [ObservableProperty]
    private bool _isEmpty;

    public QuestionDuplicateCheckViewModel(
        IQuestionDuplicateCheckReviewService reviewService,
        ILogger<QuestionDuplicateCheckViewModel> logger)
    {
        _reviewService = reviewService;
        _logger = logger;

        Title = "题目查重";
    }

    /// <summary>是否存在当前待确认项</summary>
    public bool HasItem => CurrentItem is not null;

    /// <summary>是否可确认（存在项 + 非处理中）</summary>
    public bool CanConfirm => HasItem && !IsProcessing;

    /// <summary>圆环进度条（如 "95%"）</summary>
    public string SimilarityPercentText =>
        CurrentItem is not null
            ? $"{Math.Round(CurrentItem.SimilaryValue * 100)}%"
            : "0%";

    /// <summary>圆环进度百分比数值（0-100）</summary>
    public double SimilarityPercent =>
        CurrentItem?.SimilaryValue * 100 ?? 0;

    /// <summary>圆环 stroke-dasharray 值（"完成段 间隙段"）</summary>
    public string RingDashArray
    {
        get
        {
            var filled = SimilarityPercent / 100 * RingCircumference;
            return $"{filled:0.##}, {RingCircumference:0.##}";
        }
    }

    /// <summary>待确认相似题数量文本</summary>
    public string PendingCountText =>
        $"待确认相似题：{CurrentItem?.PendingCount ?? 0}道";

    /// <summary>已解析题目 HTML 路径</summary>
    public string? ExistingHtmlPath => CurrentItem?.ExistingHtmlPath;

    /// <summary>待确认题目 HTML 路径</summary>
    public string? PendingHtmlPath => CurrentItem?.PendingHtmlPath;

    /// <summary>
    /// 确认为新题（两道题均保留）
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private Task ConfirmAsNewAsync()
    {
        // Captured in a local so the service call uses the ids of the item shown when the command
        // ran. With no item the command does nothing.
        var item = CurrentItem;
        if (item == null)
            return Task.CompletedTask;
        return ExecuteConfirmAsync(() => _reviewService.ConfirmAsNewAsync(
            item.ResultId,
            item.DuplicateCheckTestQuestionId));
    }

    /// <summary>
    /// 确认为重复（accepted + 同步待解析）
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private Task ConfirmAsDuplicateAsync()
    {
        var item = CurrentItem;
        if (item == null)
            return Task.CompletedTask;
        return ExecuteConfirmAsync(() => _reviewService.ConfirmAsDuplicateAsync(
            item.ResultId,
            item.DuplicateCheckTestQuestionId));
    }

    /// <summary>
    /// 加载下一条待确认（按当前活跃任务）
    /// </summary>
    public async Task LoadNextAsync()
    {
        try
        {
            // A null result means nothing is pending, which switches the view to its empty state.
            var next = await _reviewService.GetNextPendingAsync();
            CurrentItem = next;
            IsEmpty = next is null;
        }
        catch (Exception ex)
        {
            // On failure the view shows the empty state rather than a stale item.
            _logger.LogError(ex, "加载待确认相似题失败");
            CurrentItem = null;
            IsEmpty = true;
        }
    }

    /// <summary>
    /// 执行确认操作（防连点 + 成功后刷新 + 发消息）
    /// </summary>
    private async Task ExecuteConfirmAsync(Func<Task> confirmAction)
    {
        // Guards against a second confirm while one is still running, even when the command is
        // called directly.
        if (IsProcessing) return;

        IsProcessing = true;
        try
        {
            await confirmAction();
            // Reached only after the service call succeeds. If it throws, no message is sent and
            // no reload happens, so the same item stays on screen for a retry.
            WeakReferenceMessenger.Default.Send(new PendingConfirmChangedMessage());
            await LoadNextAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "相似题确认操作失败，请重试");
        }
        finally
        {
            // Reset in finally so both commands are enabled again even after a failure.
            IsProcessing = false;
        }
    }

    /// <summary>
    /// The derived properties have no backing fields, so each must be raised here by name. A new
    /// derived property has to be added to this list.
    /// </summary>
    partial void OnCurrentItemChanged(QuestionDuplicateReviewItemDto? value)
    {
        OnPropertyChanged(nameof(HasItem));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(SimilarityPercentText));
        OnPropertyChanged(nameof(SimilarityPercent));
        OnPropertyChanged(nameof(RingDashArray));
        OnPropertyChanged(nameof(PendingCountText));
        OnPropertyChanged(nameof(ExistingHtmlPath));
        OnPropertyChanged(nameof(PendingHtmlPath));
        ConfirmAsNewCommand.NotifyCanExecuteChanged();
        ConfirmAsDuplicateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// CanConfirm also depends on IsProcessing, so both commands are disabled while a confirm is in
    /// flight.
    /// </summary>
    partial void OnIsProcessingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanConfirm));
        ConfirmAsNewCommand.NotifyCanExecuteChanged();
        ConfirmAsDuplicateCommand.NotifyCanExecuteChanged();
    }
}
