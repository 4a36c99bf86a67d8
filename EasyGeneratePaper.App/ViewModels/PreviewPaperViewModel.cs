/*
 * Turns a list of chosen questions into a paper preview and export. InitializeAsync sorts the
 * questions by their type's configured sort order and then by difficulty, shows them as numbered
 * cards, loads each card's HTML one at a time, and renders the whole paper to a temporary docx and
 * then a PDF for the preview pane. The move commands reorder cards, renumber them and render
 * again. ExportAsync writes the paper files to a chosen folder, can then finalize the export and
 * fire off a usage log, and Cleanup deletes the temporary preview folder.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 试题篮-试卷预览/导出ViewModel。
/// </summary>
public sealed partial class PreviewPaperViewModel : ViewModelBase
{
    private readonly IPaperAssemblyService _assemblyService;
    private readonly IDocxToPdfConverter _converter;
    private readonly IQuestionHtmlService _htmlService;
    private readonly IQuestionParameterService _parameterService;
    private readonly IFileDialogService _fileDialog;
    private readonly IPaperExportFinalizeService _exportFinalizeService;
    private readonly ILogger<PreviewPaperViewModel> _logger;
    private readonly IGeneratePaperLogReporter _generatePaperLogReporter;
    private readonly ICurrentUserProvider _currentUser;
    /// <summary>
    /// The caller's questions in their given order; they are read only by InitializeAsync, and
    /// after that QuestionCards holds the paper order.
    /// </summary>
    private readonly IReadOnlyList<ManualPaperQuestionDto> _sourceQuestions;
    /// <summary>
    /// When true, export still writes the files but skips the finalize call and the log report.
    /// </summary>
    private readonly bool _skipFinalizeExport;
    private readonly string _generateWay;
    /// <summary>
    /// Raised by one on each render; only the render holding the latest number may set
    /// PreviewPdfPath or clear IsBusy.
    /// </summary>
    private int _renderSeq;

    /// <summary>
    /// Maps a question-order signature to the docx already built for that order, so returning to an
    /// earlier order reuses its docx instead of assembling again.
    /// </summary>
    private readonly Dictionary<string, string> _docxCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// All preview docx and PDF files go here; Cleanup removes the whole folder.
    /// </summary>
    private readonly string _tempDir =
        Path.Combine(AppContext.BaseDirectory, "Temp", "PdfPreview");

    /// <summary>
    /// The card order is the paper order, and each card's GlobalNumber is its index plus one.
    /// </summary>
    public ObservableCollection<PreviewQuestionCardItem> QuestionCards { get; } = new();

    [ObservableProperty] private bool _isInitializing;
    [ObservableProperty] private bool _isCardsLoading;
    [ObservableProperty] private string _paperName = string.Empty;
    [ObservableProperty] private string _averageDifficultyText = "-";
    [ObservableProperty] private string _typeStatsText = string.Empty;
    [ObservableProperty] private string? _previewPdfPath;

    [ObservableProperty] private bool _isMessageOpen;
    [ObservableProperty] private string _messageTitle = string.Empty;
    [ObservableProperty] private string _messageText = string.Empty;
    [ObservableProperty] private MessageKind _messageKind;

    public PreviewPaperViewModel(
        IReadOnlyList<ManualPaperQuestionDto> questions,
        IPaperAssemblyService assemblyService,
        IDocxToPdfConverter converter,
        IQuestionHtmlService htmlService,
        IQuestionParameterService parameterService,
        IFileDialogService fileDialog,
        IPaperExportFinalizeService exportFinalizeService,
        ILogger<PreviewPaperViewModel> logger,
        IGeneratePaperLogReporter generatePaperLogReporter,
        ICurrentUserProvider currentUser,
        bool skipFinalizeExport = false,
        string? generateWay = null)
    {
        _sourceQuestions = questions;
        _assemblyService = assemblyService;
        _converter = converter;
        _htmlService = htmlService;
        _parameterService = parameterService;
        _fileDialog = fileDialog;
        _exportFinalizeService = exportFinalizeService;
        _logger = logger;
        _generatePaperLogReporter = generatePaperLogReporter;
        _currentUser = currentUser;
        _skipFinalizeExport = skipFinalizeExport;
        // A null, empty or whitespace way falls back to the manual default label.
        _generateWay = string.IsNullOrWhiteSpace(generateWay) ? "手动组卷" : generateWay;
    }

    /// <summary>
    /// 初始化（加载全部题目 HTML + 初始渲染）。
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            IsBusy = true;
            IsInitializing = true;
            IsCardsLoading = true;

            // 先加载题型配置，获取排序字典
            var types = await _parameterService.GetTypesAsync();
            // Duplicate type Ids would make ToDictionary throw, which lands in the catch below and
            // shows the load error.
            var sortOrderMap = types.ToDictionary(t => t.Id, t => t.SortOrder);
            var spacingMap = types.ToDictionary(t => t.Id, t => t.QuestionSpacingLines);

            // Questions whose type is not configured get int.MaxValue and sort last; within an
            // equal sort order the lower difficulty comes first. For example, with type B at sort
            // 1 and A at sort 2, A(0.5), B(0.7), B(0.3) become B(0.3), B(0.7), A(0.5).
            var ordered = _sourceQuestions
                .OrderBy(q => sortOrderMap.GetValueOrDefault(q.TestQuestionTypeId, int.MaxValue))
                .ThenBy(q => q.DifficultyValue)
                .ToList();

            QuestionCards.Clear();
            for (var i = 0; i < ordered.Count; i++)
            {
                var q = ordered[i];
                // A missing type config gives spacing 1 and the same int.MaxValue sort order used
                // above.
                QuestionCards.Add(new PreviewQuestionCardItem
                {
                    TestQuestionId = q.TestQuestionId,
                    TestQuestionTypeId = q.TestQuestionTypeId,
                    QuestionTypeName = q.QuestionTypeName,
                    TypeSortOrder = sortOrderMap.GetValueOrDefault(q.TestQuestionTypeId, int.MaxValue),
                    QuestionSpacingLines = spacingMap.GetValueOrDefault(q.TestQuestionTypeId, 1),
                    DifficultyValue = q.DifficultyValue,
                    UseTimes = q.UseTimes,
                    QuestionOrginName = q.QuestionOrginName,
                    GlobalNumber = i + 1
                });
            }

            // With no cards nothing will ever render, so the loading flag is cleared now.
            if (QuestionCards.Count == 0)
                IsCardsLoading = false;

            UpdateStatistics();

            // Cards load one after another; a failed card keeps a null path and does not stop the
            // rest.
            foreach (var card in QuestionCards)
                await LoadCardHtmlAsync(card);
            // The view clears the card loading flag when a card has rendered its HTML; a card with
            // no HTML never renders, so with none at all it is cleared here.
            if (QuestionCards.All(c => c.QuestionHtmlPath is null))
                IsCardsLoading = false;

            // The first preview is built only after all HTML loading has finished.
            await RenderRightSideAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "预览试卷初始化失败");
            ShowMessage("预览试卷加载失败，请重试。", MessageKind.Error, "错误");
            // After a failure the cards may never report rendering, so the flag is cleared here.
            IsCardsLoading = false;
        }
        finally
        {
            IsBusy = false;
            IsInitializing = false;
        }
    }

    /// <summary>
    /// 清理资源。
    /// </summary>
    public void Cleanup()
    {
        try
        {
            // Failures are only logged, so closing the view never throws from here.
            if (Directory.Exists(_tempDir))
                Directory.Delete(_tempDir, recursive: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "清理预览临时目录失败：{Dir}", _tempDir);
        }
    }

    [RelayCommand]
    private async Task MoveUpAsync(PreviewQuestionCardItem? card)
    {
        if (card is null) return;
        var idx = QuestionCards.IndexOf(card);
        // An index of -1 (a card not in the list) or 0 (already first) does nothing.
        if (idx <= 0) return;

        QuestionCards.Move(idx, idx - 1);
        ReassignGlobalNumbers();
        await RenderRightSideAsync();
    }

    [RelayCommand]
    private async Task MoveDownAsync(PreviewQuestionCardItem? card)
    {
        if (card is null) return;
        var idx = QuestionCards.IndexOf(card);
        // Does nothing for a card not in the list or already last.
        if (idx < 0 || idx >= QuestionCards.Count - 1) return;

        QuestionCards.Move(idx, idx + 1);
        ReassignGlobalNumbers();
        await RenderRightSideAsync();
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        // Both checks run before the folder dialog, so the user is not asked for a folder that
        // cannot be used.
        if (string.IsNullOrWhiteSpace(PaperName))
        {
            ShowMessage("请输入试卷名称。", MessageKind.Warning, "提示");
            return;
        }

        if (QuestionCards.Count == 0)
        {
            ShowMessage("试题篮为空，无法导出试卷。", MessageKind.Warning, "提示");
            return;
        }

        var folder = _fileDialog.PickFolder();
        // A null folder means the dialog was cancelled.
        if (folder is null) return;

        try
        {
            IsBusy = true;

            // 真实落盘导出走 Services Assemble；WPF 只负责选择目录与提示结果。
            var assemblyResult = await _assemblyService.AssembleAndExportAsync(new PaperAssemblyRequest
            {
                PaperName = PaperName.Trim(),
                Items = BuildItems(),
                OutputDirectory = folder
            }, CancellationToken.None);

            // Finalize runs only after assembly has written the files; it sends the ids in card
            // order and the mean card difficulty. If it throws, the error message is shown even
            // though the files already exist.
            if (!_skipFinalizeExport)
            {
                var avgDiff = QuestionCards.Average(c => c.DifficultyValue);
                var ids = QuestionCards.Select(c => c.TestQuestionId).ToList();
                await _exportFinalizeService.FinalizeExportAsync(new PaperExportFinalizeRequest
                {
                    PaperName = PaperName.Trim(),
                    DifficultyValue = avgDiff,
                    GeneratePaperWay = _generateWay,
                    TestQuestionIds = ids,
                    PaperDocxPath = assemblyResult.PaperDocxPath,
                    AnswerDocxPath = assemblyResult.AnswerDocxPath,
                    CommentDocxPath = assemblyResult.CommentDocxPath
                }, CancellationToken.None);

                // The log report runs in the background and cannot fail the export.
                ReportGeneratePaperLog();
            }

            ShowMessage(
                $"试卷导出成功：\n{assemblyResult.PaperDocxPath}\n{assemblyResult.AnswerDocxPath}\n{assemblyResult.CommentDocxPath}",
                MessageKind.Info, "导出成功");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "试卷导出失败");
            ShowMessage($"试卷导出失败，请重试。\n{ex.Message}", MessageKind.Error, "错误");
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

    /// <summary>
    /// Gets or creates the question's HTML file and stores its path on the card; errors are logged
    /// and leave the path null.
    /// </summary>
    private async Task LoadCardHtmlAsync(PreviewQuestionCardItem card)
    {
        try
        {
            var result = await _htmlService.EnsureHtmlAsync(card.TestQuestionId);
            card.QuestionHtmlPath = result.QuestionHtmlPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载题目 HTML 失败：TestQuestionId={Id}", card.TestQuestionId);
            card.QuestionHtmlPath = null;
        }
    }

    /// <summary>
    /// Snapshots the current card order and numbers; both the preview render and the export use it,
    /// so they build the same layout.
    /// </summary>
    private IReadOnlyList<PaperQuestionItem> BuildItems()
    {
        return QuestionCards.Select(c => new PaperQuestionItem
        {
            TestQuestionId = c.TestQuestionId,
            TestQuestionTypeId = c.TestQuestionTypeId,
            QuestionTypeName = c.QuestionTypeName,
            TypeSortOrder = c.TypeSortOrder,
            QuestionSpacingLines = c.QuestionSpacingLines,
            DifficultyValue = c.DifficultyValue,
            GlobalNumber = c.GlobalNumber
        }).ToList();
    }

    /// <summary>
    /// After a move the numbers follow the new positions; moving the third card up swaps indexes 1
    /// and 2, and both are renumbered to 2 and 3.
    /// </summary>
    private void ReassignGlobalNumbers()
    {
        for (var i = 0; i < QuestionCards.Count; i++)
            QuestionCards[i].GlobalNumber = i + 1;
    }

    private void UpdateStatistics()
    {
        if (QuestionCards.Count == 0)
        {
            AverageDifficultyText = "-";
            TypeStatsText = string.Empty;
            return;
        }

        // Mean difficulty shown with one decimal place; cards at 0.2 and 0.4 give "0.3".
        AverageDifficultyText = QuestionCards.Average(c => c.DifficultyValue).ToString("0.0");

        var groups = QuestionCards.GroupBy(c => c.QuestionTypeName);
        // Groups appear in the order each type name first occurs in the cards, joined by two
        // spaces, such as "A 3 题  B 2 题".
        TypeStatsText = string.Join("  ", groups.Select(g => $"{g.Key} {g.Count()} 题"));
    }

    private async Task RenderRightSideAsync()
    {
        // Taking the number before any await lets an older render tell that a newer one has
        // started.
        var seq = ++_renderSeq;
        IsBusy = true;

        try
        {
            var signature = BuildSignature();
            // A cache hit skips assembly, but the PDF is still converted again on every render.
            if (!_docxCache.TryGetValue(signature, out var docxPath))
            {
                Directory.CreateDirectory(_tempDir);

                // pdf 预览的 docx 临时产物（预览用）不属于导出落盘口径。
                // 走 Services.Assemble 仅生成临时 docx。
                docxPath = Path.Combine(_tempDir, $"preview_{Guid.NewGuid():N}.docx");
                await _assemblyService.AssemblePaperDocxAsync(BuildItems(), docxPath, PaperName);
                _docxCache[signature] = docxPath;
            }

            // The PDF sits beside its docx with the same name, so each cached docx has a single
            // PDF path.
            var pdfPath = Path.ChangeExtension(docxPath, ".pdf");
            await _converter.ConvertAsync(docxPath, pdfPath);

            // A newer render has started, so this result is stale and is dropped.
            if (seq != _renderSeq) return;
            PreviewPdfPath = pdfPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "试卷预览渲染失败");
            if (seq == _renderSeq)
            {
                PreviewPdfPath = null;
                ShowMessage("试卷预览生成失败，请重试。", MessageKind.Error, "错误");
            }
        }
        finally
        {
            // Only the newest render clears IsBusy, so overlapping renders keep the busy state on
            // until the last one ends.
            if (seq == _renderSeq)
                IsBusy = false;
        }
    }

    private string BuildSignature()
    {
        // Order-sensitive: ids 1,2,3 and 2,1,3 give different keys and so different docx files.
        return string.Join(",", QuestionCards.Select(c => c.TestQuestionId));
    }

    private void ShowMessage(string text, MessageKind kind, string title)
    {
        // Text, kind and title are set before the message is opened, so it never shows with old
        // content.
        MessageText = text;
        MessageKind = kind;
        MessageTitle = title;
        IsMessageOpen = true;
    }

    private void ReportGeneratePaperLog()
    {
        // Fire-and-forget: the returned task is discarded, and PaperName is read when the task
        // runs, not when it is queued.
        _ = Task.Run(async () =>
        {
            try
            {
                // Any failure here, including in getting the user, falls into the empty catch and
                // is ignored.
                var info = _currentUser.Get();

                // 组卷日志上报字段包含 softwareVersion。
                // UserNumber/UserName/Subject 从 ICurrentUserProvider 取。
                var log = new EasyGeneratePaper.Common.GeneratePaperLog
                {
                    UserNumber = info.UserNumber,
                    UserName = info.UserName,
                    Subject = info.Subject,
                    PaperName = PaperName.Trim(),
                    SoftwareVersion = EasyGeneratePaper.Common.SoftwareVersionInfo.Current,
                    CreateTime = DateTime.Now
                };

                await _generatePaperLogReporter.ReportAsync(log, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // 忽略网络/服务端错误，不影响导出成功
            }
        });
    }
}
