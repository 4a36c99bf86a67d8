/*
 * Lets the user pick a .docx file and import its questions through the import service, showing
 * progress, a summary and any error messages. A file chosen in the dialog, or passed directly to
 * SetSelectedFile, is checked by extension and resets all earlier results. ImportAsync sends the
 * path to the service and reports progress while it runs. Around the service call it broadcasts an
 * ImportBusyMessage (true before, false after). CanImport is computed from HasFile, IsImporting
 * and HasImported. After a successful import, CanImport stays false until the file is removed or
 * replaced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.App.ViewModels;

public partial class QuestionImportViewModel : ViewModelBase
{
    private readonly IQuestionImportService _service;
    private readonly IFileDialogService _fileDialogService;
    private readonly ILogger<QuestionImportViewModel> _logger;

    public QuestionImportViewModel(
        IQuestionImportService service,
        IFileDialogService fileDialogService,
        ILogger<QuestionImportViewModel> logger)
    {
        _service = service;
        _fileDialogService = fileDialogService;
        _logger = logger;

        Title = "题目导入";
    }

    [ObservableProperty]
    private string _selectedFilePath = string.Empty;

    [ObservableProperty]
    private string _selectedFileName = string.Empty;

    [ObservableProperty]
    private string _fileSizeText = string.Empty;

    [ObservableProperty]
    private bool _isImporting;

    [ObservableProperty]
    private bool _hasImported;

    [ObservableProperty]
    private string _importSummary = string.Empty;

    [ObservableProperty]
    private double _importProgressValue;

    [ObservableProperty]
    private string _importProgressText = string.Empty;

    public ObservableCollection<string> ImportMessages { get; } = new();

    public bool HasFile => !string.IsNullOrWhiteSpace(SelectedFilePath);

    public bool NotImporting => !IsImporting;

    /// <summary>
    /// Computed properties raise no change events of their own. The property-changed handlers below
    /// re-raise them and refresh the command CanExecute state so that bindings and buttons stay
    /// current.
    /// </summary>
    public bool CanImport => HasFile && NotImporting && !HasImported;

    partial void OnSelectedFilePathChanged(string value)
    {
        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(CanImport));
        ImportCommand.NotifyCanExecuteChanged();
        RemoveFileCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsImportingChanged(bool value)
    {
        OnPropertyChanged(nameof(NotImporting));
        OnPropertyChanged(nameof(CanImport));
        ImportCommand.NotifyCanExecuteChanged();
    }

    partial void OnHasImportedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanImport));
        ImportCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void SelectFile()
    {
        // Ignores the command while an import runs. A null path means the dialog was cancelled,
        // and the current selection is kept.
        if (IsImporting)
            return;

        var filePath = _fileDialogService.PickOpenWordFile();
        if (filePath is null)
            return;

        SetSelectedFile(filePath);
    }

    /// <summary>
    /// Passing null goes through the reset branch of SetSelectedFile, which clears the file, its
    /// results and HasImported.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasFile))]
    private void RemoveFile() => SetSelectedFile(null);

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        // Repeats the CanImport check because the method can still be invoked directly, even when
        // the command is disabled.
        if (IsImporting || string.IsNullOrWhiteSpace(SelectedFilePath))
            return;

        ImportSummary = string.Empty;
        ImportMessages.Clear();
        ImportProgressValue = 0;
        ImportProgressText = "正在解析试题文档...";
        IsImporting = true;
        WeakReferenceMessenger.Default.Send(new ImportBusyMessage(true));

        // The callback runs on the context captured when this Progress is created, so it can
        // update bound properties.
        var progress = new Progress<QuestionImportProgressDto>(p =>
        {
            // A zero TotalCount would divide by zero, so the bar keeps its last value. For
            // example, 3 of 12 completed gives 25.
            if (p.TotalCount > 0)
                ImportProgressValue = p.CompletedCount * 100.0 / p.TotalCount;

            ImportProgressText = p.Phase switch
            {
                QuestionProgressPhase.DuplicateChecking => $"正在查重 {p.CompletedCount} / {p.TotalCount} 题",
                QuestionProgressPhase.ConvertingToHtml => $"正在进行文件转换 {p.CompletedCount} / {p.TotalCount} 题",
                _ => $"正在导入 {p.CompletedCount} / {p.TotalCount} 题"
            };
        });

        try
        {
            var result = await _service.ImportAsync(SelectedFilePath, progress: progress);

            foreach (var error in result.Errors)
                ImportMessages.Add(error);

            // Any reported error makes the whole import a failure. HasImported stays false so that
            // the same file can be retried.
            if (result.Errors.Count > 0)
                ImportSummary = "导入失败";
            else
            {
                ImportSummary = $"导入成功：共导入 {result.ImportedCount} 道题。";
                HasImported = true;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged with the path. The message is shown in the list, and the
            // import command stays enabled for a retry.
            _logger.LogError(ex, "题目导入失败：{FilePath}", SelectedFilePath);
            ImportMessages.Add(ex.Message);
            ImportSummary = "导入失败";
        }
        finally
        {
            // Placed in finally so that listeners are released from the busy state even when the
            // service throws.
            WeakReferenceMessenger.Default.Send(new ImportBusyMessage(false));
            IsImporting = false;
        }
    }

    /// <summary>
    /// Handles three cases. A blank path clears everything, a non-.docx path clears everything and
    /// adds an explanatory message, and a valid path records the file's name and size. Every case
    /// resets the previous summary and HasImported.
    /// </summary>
    public void SetSelectedFile(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            SelectedFilePath = string.Empty;
            SelectedFileName = string.Empty;
            FileSizeText = string.Empty;
            ImportSummary = string.Empty;
            ImportMessages.Clear();
            HasImported = false;
            return;
        }

        // The check uses only the path suffix, ignoring case, so "A.DOCX" is accepted. File
        // contents are not inspected.
        if (!filePath.EndsWith(".docx", System.StringComparison.OrdinalIgnoreCase))
        {
            SelectedFilePath = string.Empty;
            SelectedFileName = string.Empty;
            FileSizeText = string.Empty;
            ImportSummary = string.Empty;
            ImportMessages.Clear();
            ImportMessages.Add("仅支持 .docx 格式文件，请先将 .doc 文件转换为 .docx 后再导入。");
            HasImported = false;
            return;
        }

        SelectedFilePath = filePath;
        SelectedFileName = Path.GetFileName(filePath);
        FileSizeText = BuildFileSizeText(filePath);
        ImportSummary = string.Empty;
        ImportMessages.Clear();
        HasImported = false;
    }

    private string BuildFileSizeText(string filePath)
    {
        var ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        try
        {
            // FileInfo.Length throws if the file cannot be read. The catch then falls back to
            // showing only the extension, such as "docx".
            var bytes = new FileInfo(filePath).Length;
            return $"{FormatFileSize(bytes)} · {ext}";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "读取文件大小失败：{FilePath}", filePath);
            return ext;
        }
    }

    /// <summary>
    /// Uses 1024-based units with at most one decimal. For example, 512 gives "512 B", 1536 gives
    /// "1.5 KB", and 1048576 gives "1 MB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024L) return $"{bytes} B";
        if (bytes < 1024L * 1024L) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / (1024.0 * 1024.0):0.#} MB";
    }
}
