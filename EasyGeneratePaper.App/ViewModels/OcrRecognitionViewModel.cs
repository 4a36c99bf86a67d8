/*
 * Drives the OCR page. A chosen file is validated by the recognition service before it replaces
 * the current selection, and an export folder is picked separately. Recognition is allowed only
 * while both paths are set and no run is active; it streams progress text and ends with a status
 * level and message. The OCR tokens and base URL are loaded from local settings at construction
 * and saved back on request, but the service already registered keeps the values it read at
 * startup.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Extensions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// OCR 智能识别页面 ViewModel：选择图片 / PDF，校验后识别为 Word 文档导出到所选文件夹。
/// </summary>
public partial class OcrRecognitionViewModel : ViewModelBase
{
    private readonly IOcrRecognitionService _recognitionService;
    private readonly IFileDialogService _fileDialogService;
    private readonly ILocalSettingsService _localSettings;
    private readonly ILogger<OcrRecognitionViewModel> _logger;

    public OcrRecognitionViewModel(
        IOcrRecognitionService recognitionService,
        IFileDialogService fileDialogService,
        ILocalSettingsService localSettings,
        ILogger<OcrRecognitionViewModel> logger)
    {
        _recognitionService = recognitionService;
        _fileDialogService = fileDialogService;
        _localSettings = localSettings;
        _logger = logger;
        Title = "OCR 智能识别";
        // Both tokens are read without a fallback, as GetValue returns them.
        PaddleToken = localSettings.GetValue(OcrSettingKeys.PaddleToken);
        OwnApiToken = localSettings.GetValue(OcrSettingKeys.OwnApiToken);
        // 未保存过地址时显示注册所用的默认地址，避免保存设置时写入空地址
        OwnApiBaseUrl = localSettings.GetValue(OcrSettingKeys.OwnApiBaseUrl, new OcrModuleOptions().OwnApiBaseUrl);
    }

    /// <summary>待识别文件路径（同时交给源文件预览）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRecognize))]
    [NotifyCanExecuteChangedFor(nameof(RecognizeCommand))]
    public partial string SourceFilePath { get; set; } = string.Empty;

    /// <summary>文件名与页数说明。</summary>
    [ObservableProperty]
    public partial string SourceFileText { get; set; } = "尚未选择文件";

    /// <summary>源文件是否为 PDF（预览控件据此切换 PDF / 图片）。</summary>
    [ObservableProperty]
    public partial bool IsPdf { get; set; }

    /// <summary>识别结果导出文件夹。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRecognize))]
    [NotifyCanExecuteChangedFor(nameof(RecognizeCommand))]
    public partial string ExportFolderPath { get; set; } = string.Empty;

    /// <summary>是否正在识别（禁用重复提交）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRecognize))]
    [NotifyCanExecuteChangedFor(nameof(RecognizeCommand))]
    public partial bool IsRecognizing { get; set; }

    /// <summary>识别进度提示。</summary>
    [ObservableProperty]
    public partial string ProgressText { get; set; } = string.Empty;

    /// <summary>状态级别（控制状态栏颜色）。</summary>
    [ObservableProperty]
    public partial OcrStatusLevel StatusLevel { get; set; }

    /// <summary>状态文本。</summary>
    [ObservableProperty]
    public partial string StatusText { get; set; } = string.Empty;

    /// <summary>PaddleOCR 在线 API Token。</summary>
    [ObservableProperty]
    public partial string PaddleToken { get; set; }

    /// <summary>自有 OCR API Token。</summary>
    [ObservableProperty]
    public partial string OwnApiToken { get; set; }

    /// <summary>自有 OCR API 地址。</summary>
    [ObservableProperty]
    public partial string OwnApiBaseUrl { get; set; }

    /// <summary>
    /// All three inputs notify this property and RecognizeCommand, so the button refreshes when any
    /// of them changes. For example, a file is chosen but the folder is blank: the result is false.
    /// </summary>
    public bool CanRecognize =>
        !string.IsNullOrWhiteSpace(SourceFilePath) && !string.IsNullOrWhiteSpace(ExportFolderPath) && !IsRecognizing;

    /// <summary>
    /// 选择文件后立即校验（格式 / 大小 / 页数）；不通过时保留原选择并提示原因。
    /// </summary>
    [RelayCommand]
    private async Task SelectSourceFileAsync()
    {
        // Selection is ignored during a run, so the file being recognized cannot be swapped.
        if (IsRecognizing) return;
        var filePath = _fileDialogService.PickOcrSourceFile();
        if (filePath is null)
        {
            // A null path means the dialog was cancelled; nothing changes.
            return;
        }

        // Validation finishes before any property is assigned, so a rejected file leaves the
        // previous file, preview type and text untouched.
        var validation = await _recognitionService.ValidateAsync(filePath);
        if (!validation.IsValid)
        {
            // If the service gives no reason, a generic message is shown instead.
            SetStatus(OcrStatusLevel.Warning, validation.ErrorMessage ?? "文件校验未通过。");
            return;
        }

        SourceFilePath = filePath;
        IsPdf = validation.Kind == OcrSourceKind.Pdf;
        // For example, a valid 3-page "a.pdf" shows "a.pdf · 共 3 页".
        SourceFileText = $"{Path.GetFileName(filePath)} · 共 {validation.PageCount} 页";
        // Clears any warning left by an earlier rejected file.
        SetStatus(OcrStatusLevel.None, string.Empty);
    }

    [RelayCommand]
    private void SelectExportFolder()
    {
        // The same guard as for file selection; a null result means the dialog was cancelled.
        if (IsRecognizing) return;
        var folderPath = _fileDialogService.PickOcrExportFolder();
        if (folderPath is not null)
        {
            ExportFolderPath = folderPath;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRecognize))]
    private async Task RecognizeAsync()
    {
        // Repeats the CanExecute test so a direct call during a run does nothing.
        if (!CanRecognize)
        {
            return;
        }

        // Set before the first await, so the command disables itself and selection guards block
        // changes while recognition runs.
        IsRecognizing = true;
        SetStatus(OcrStatusLevel.None, string.Empty);
        ProgressText = "正在提交识别任务…";
        try
        {
            // Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // ProgressText can be set safely.
            var progress = new Progress<OcrProgress>(p => ProgressText = p.Message);
            var artifacts = await _recognitionService.RecognizeAsync(SourceFilePath, ExportFolderPath, progress);
            SetStatus(OcrStatusLevel.Success, $"识别完成，共 {artifacts.PageCount} 页，Word 文档已导出：{artifacts.DocxPath}");
        }
        catch (Exception ex)
        {
            // Any failure is logged with the file path, and its message is shown in the status
            // bar.
            _logger.LogError(ex, "OCR 识别失败：{FilePath}", SourceFilePath);
            SetStatus(OcrStatusLevel.Error, $"识别失败：{ex.Message}");
        }
        finally
        {
            // The finally block always re-enables the page and clears the progress line, so after
            // a run only StatusText reports the outcome.
            IsRecognizing = false;
            ProgressText = string.Empty;
        }
    }

    /// <summary>
    /// 保存到本地设置；识别服务在启动注册时读取一次设置，故重启软件后生效。
    /// </summary>
    [RelayCommand]
    private void SaveSettings()
    {
        // Values are trimmed only when stored; for example, " abc " is saved as "abc", but the
        // bound property keeps its spaces.
        _localSettings.SetValue(OcrSettingKeys.PaddleToken, PaddleToken.Trim());
        _localSettings.SetValue(OcrSettingKeys.OwnApiToken, OwnApiToken.Trim());
        _localSettings.SetValue(OcrSettingKeys.OwnApiBaseUrl, OwnApiBaseUrl.Trim());
        SetStatus(OcrStatusLevel.Success, "OCR 设置已保存，重启软件后生效。");
    }

    /// <summary>
    /// Keeps the level and text together so the status color always matches its message.
    /// </summary>
    private void SetStatus(OcrStatusLevel level, string text)
    {
        StatusLevel = level;
        StatusText = text;
    }
}
