namespace EasyGeneratePaper.App.Services;

/// <summary>文件对话框服务（桌面端）。</summary>
public interface IFileDialogService
{
    /// <summary>打开 Excel 选择器。</summary>
    /// <returns>选中的文件路径；取消返回 null。</returns>
    string? PickOpenExcelFile();

    /// <summary>打开 Word 选择器。</summary>
    /// <returns>选中的文件路径；取消返回 null。</returns>
    string? PickOpenWordFile();

    /// <summary>打开 docx 选择器。</summary>
    /// <returns>选中的文件路径；取消返回 null。</returns>
    string? PickOpenDocxFile();

    /// <summary>选择保存路径（导出 Excel）。</summary>
    /// <param name="suggestedFileName">建议的文件名。</param>
    /// <returns>选中的保存路径；取消返回 null。</returns>
    string? PickSaveExcelFile(string suggestedFileName);

    /// <summary>选择文件夹（导出试卷到本地）。</summary>
    /// <returns>选中的文件夹路径；取消返回 null。</returns>
    string? PickFolder();

    /// <summary>选择 OCR 待识别文件（图片 / PDF）。</summary>
    /// <returns>选中的文件路径；取消返回 null。</returns>
    string? PickOcrSourceFile();

    /// <summary>选择 OCR 结果导出文件夹。</summary>
    /// <param name="title">文件夹选择器标题。</param>
    /// <returns>选中的文件夹路径；取消返回 null。</returns>
    string? PickOcrExportFolder(string title = "选择导出文件夹");
}
