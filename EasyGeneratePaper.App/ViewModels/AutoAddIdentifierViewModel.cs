/*
 * Lets the user pick a .docx file and an output folder, runs the identifier service on them, and
 * reports how many question and answer markers were added. The selection lives in observable
 * properties. Their change notifications recompute HasFile, HasFolder and CanProcess and re-query
 * the commands, so ProcessCommand is enabled only when both paths are set and no run is active.
 * All four commands also return early while IsProcessing is true. On success, a dialog shows the
 * counts, and its confirm button closes the dialog and then opens the output folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.App.Services;
using Microsoft.Extensions.Logging;
using System.Windows.Controls;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 自动增加标识符的视图模型。
/// </summary>
public partial class AutoAddIdentifierViewModel : ViewModelBase
{
    private readonly IAutoAddIdentifierService _service;
    private readonly IFileDialogService _fileDialogService;
    private readonly ILogger<AutoAddIdentifierViewModel> _logger;

    /// <summary>
    /// Changing this refreshes HasFile and CanProcess and re-evaluates ProcessCommand and
    /// RemoveFileCommand. This class assigns it only through SetSelectedFile, which keeps the name
    /// and size text in step with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFile))]
    [NotifyPropertyChangedFor(nameof(CanProcess))]
    [NotifyCanExecuteChangedFor(nameof(ProcessCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveFileCommand))]
    private string _selectedFilePath = string.Empty;

    [ObservableProperty]
    private string _selectedFileName = string.Empty;

    [ObservableProperty]
    private string _fileSizeText = string.Empty;

    /// <summary>
    /// Unlike the file path, the folder is not validated; any non-null path from the folder dialog
    /// is accepted.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFolder))]
    [NotifyPropertyChangedFor(nameof(CanProcess))]
    [NotifyCanExecuteChangedFor(nameof(ProcessCommand))]
    private string _selectedFolderPath = string.Empty;

    /// <summary>
    /// Raising this disables ProcessCommand through CanProcess. The selection commands stay
    /// executable and rely on their own early return instead.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanProcess))]
    [NotifyCanExecuteChangedFor(nameof(ProcessCommand))]
    private bool _isProcessing;

    public AutoAddIdentifierViewModel(
        IAutoAddIdentifierService service,
        IFileDialogService fileDialogService,
        ILogger<AutoAddIdentifierViewModel> logger)
    {
        _service = service;
        _fileDialogService = fileDialogService;
        _logger = logger;
        Title = "自动增加标识符";
    }

    public bool HasFile => !string.IsNullOrWhiteSpace(SelectedFilePath);
    public bool HasFolder => !string.IsNullOrWhiteSpace(SelectedFolderPath);
    public bool CanProcess => HasFile && HasFolder && !IsProcessing;

    [RelayCommand]
    private void SelectFile()
    {
        if (IsProcessing) return;
        // A null result leaves the current selection unchanged.
        var filePath = _fileDialogService.PickOpenDocxFile();
        if (filePath != null)
        {
            SetSelectedFile(filePath);
        }
    }

    [RelayCommand(CanExecute = nameof(HasFile))]
    private void RemoveFile()
    {
        if (IsProcessing) return;
        SetSelectedFile(null);
    }

    [RelayCommand]
    private void SelectFolder()
    {
        if (IsProcessing) return;
        var folderPath = _fileDialogService.PickFolder();
        if (folderPath != null)
        {
            SelectedFolderPath = folderPath;
        }
    }

    [RelayCommand(CanExecute = nameof(CanProcess))]
    private async Task ProcessAsync()
    {
        // Repeats the CanProcess test, so a direct call does nothing without both paths or while a
        // run is active.
        if (IsProcessing || string.IsNullOrWhiteSpace(SelectedFilePath) || string.IsNullOrWhiteSpace(SelectedFolderPath))
        {
            return;
        }

        // The overwrite prompt runs before IsProcessing is set, so declining returns with no state
        // changed.
        var outputPath = _service.BuildOutputPath(SelectedFilePath, SelectedFolderPath);
        if (File.Exists(outputPath))
        {
            var result = MessageBox.Show(
                $"目标文件已存在：\n{outputPath}\n\n是否覆盖？",
                "文件已存在",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        IsProcessing = true;
        try
        {
            // Any exception from the service is logged and shown in a message box. The finally
            // block then clears IsProcessing so the commands become available again.
            var results = await _service.ProcessAsync(SelectedFilePath, SelectedFolderPath, true);
            ShowSuccessDialog(SelectedFolderPath, results.QuestionMarkerCount, results.AnswerMarkerCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "自动增加标识符处理失败：{FilePath}", SelectedFilePath);
            MessageBox.Show(
                $"处理失败：{ex.Message}",
                "处理失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Null or whitespace clears the path, name and size text. A path that does not end in .docx
    /// (case-insensitive, so "a.DOCX" passes) shows a notice and keeps the previous selection. Only
    /// the extension is checked, not whether the file exists.
    /// </summary>
    public void SetSelectedFile(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            SelectedFilePath = string.Empty;
            SelectedFileName = string.Empty;
            FileSizeText = string.Empty;
            return;
        }

        if (!filePath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(
                "仅支持 .docx 格式文件，请先将 .doc 文件转换为 .docx 后再处理。",
                "格式不支持",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        SelectedFilePath = filePath;
        SelectedFileName = System.IO.Path.GetFileName(filePath);
        FileSizeText = BuildFileSizeText(filePath);
    }

    /// <summary>
    /// Builds the dialog content in code and shows it on the DialogHost named "MainWindowDialog".
    /// The folder is opened only when the confirm button is clicked, after the dialog has been
    /// closed.
    /// </summary>
    private void ShowSuccessDialog(string outputFolder, int questionCount, int answerCount)
    {
        var panel = new StackPanel
        {
            Width = 360,
            Margin = new Thickness(24, 16, 24, 16),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        panel.Children.Add(new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.CheckCircle,
            Width = 56,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A))
        });

        panel.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 16, 0, 0),
            Text = "文件已处理完成",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37)),
            HorizontalAlignment = HorizontalAlignment.Center
        });

        panel.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            Text = $"本次添加 {questionCount} 个【题目】标识符，{answerCount} 个【答案】标识符，请前往文件夹确认。",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });

        var confirmButton = new Button
        {
            Margin = new Thickness(0, 24, 0, 0),
            Padding = new Thickness(28, 8, 28, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = "确认"
        };
        confirmButton.Click += (_, _) =>
        {
            MaterialDesignThemes.Wpf.DialogHost.Close("MainWindowDialog");
            OpenFolder(outputFolder);
        };
        panel.Children.Add(confirmButton);

        MaterialDesignThemes.Wpf.DialogHost.Show(panel, "MainWindowDialog");
    }

    /// <summary>
    /// With shell execute on, the folder path itself is handed to the shell to open. A failure is
    /// logged and the user is given the path to open by hand, so no exception escapes.
    /// </summary>
    private void OpenFolder(string folderPath)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = folderPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "打开导出文件夹失败：{Folder}", folderPath);
            MessageBox.Show(
                $"无法自动打开文件夹，请手动前往：\n{folderPath}",
                "提示",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// The extension is lowercased without its dot, so "Paper.DOCX" gives "docx", and a 2048-byte
    /// file gives "2 KB · docx". If the size cannot be read, only the extension is returned.
    /// </summary>
    private string BuildFileSizeText(string filePath)
    {
        var ext = System.IO.Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        try
        {
            var fileInfo = new System.IO.FileInfo(filePath);
            return $"{FormatFileSize(fileInfo.Length)} · {ext}";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "读取文件大小失败：{FilePath}", filePath);
            return ext;
        }
    }

    /// <summary>
    /// Uses 1024-based units with at most one decimal. For example, 1023 gives "1023 B", 1536 gives
    /// "1.5 KB", and 1048576 gives "1 MB". MB is the largest unit, so 5 GiB shows as "5120 MB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:0.#} KB";
        }

        return $"{bytes / (1024.0 * 1024.0):0.#} MB";
    }
}
