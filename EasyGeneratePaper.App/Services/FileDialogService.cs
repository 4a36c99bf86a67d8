/*
 * Puts Microsoft.Win32 open, save and folder dialogs behind IFileDialogService. Each method builds
 * a fresh modal dialog with its own title and extension filter. It returns the chosen file or
 * folder path, or null when the user cancels or closes the dialog. Nothing is remembered between
 * calls, so each dialog opens without a preselected path, except the suggested save name.
 */
namespace EasyGeneratePaper.App.Services;

using Microsoft.Win32;

public sealed class FileDialogService : IFileDialogService
{
    public string? PickOpenExcelFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择考点模板文件",
            Filter = "Excel 文件 (*.xlsx)|*.xlsx",
            CheckFileExists = true,
            Multiselect = false,
        };

        // ShowDialog returns bool?, so comparing with true treats both false and null as a cancel.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickOpenWordFile()
    {
        // Unlike PickOpenDocxFile, this also accepts legacy .doc files; the first filter entry
        // combines both extensions and is the one shown by default.
        var dialog = new OpenFileDialog
        {
            Title = "选择试题文件",
            Filter = "Word 文档 (*.docx;*.doc)|*.docx;*.doc|Word 文档 (*.docx)|*.docx|Word 97-2003 文档 (*.doc)|*.doc",
            CheckFileExists = true,
            Multiselect = false,
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickOpenDocxFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择 Word 文档",
            Filter = "Word 文档 (*.docx)|*.docx",
            CheckFileExists = true,
            Multiselect = false,
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickSaveExcelFile(string suggestedFileName)
    {
        // AddExtension with DefaultExt turns a typed name such as paper into paper.xlsx, and
        // OverwritePrompt asks before an existing file is replaced.
        var dialog = new SaveFileDialog
        {
            Title = "保存考点模板",
            Filter = "Excel 文件 (*.xlsx)|*.xlsx",
            FileName = suggestedFileName,
            AddExtension = true,
            DefaultExt = ".xlsx",
            OverwritePrompt = true,
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择导出文件夹",
            Multiselect = false,
        };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public string? PickOcrSourceFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要识别的文件",
            Filter = "可识别文件 (*.pdf;*.jpg;*.jpeg;*.png)|*.pdf;*.jpg;*.jpeg;*.png|PDF 文档 (*.pdf)|*.pdf|图片文件 (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
            FilterIndex = 1,
            CheckFileExists = true,
            Multiselect = false,
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Behaves like PickFolder, except the caller may supply the dialog title.
    /// </summary>
    public string? PickOcrExportFolder(string title = "选择导出文件夹")
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false,
        };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
