/*
 * Runs the OCR page end to end against a real OCR server process. Settings saved in one App host
 * must still be there in a second host with a new program folder and database, as the settings
 * file lives in the process's temporary config folder. The second host then turns a PDF into a
 * Word file that contains the server's text.
 */
using DocumentFormat.OpenXml.Packaging;
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels;
using EasyGeneratePaper.Tests.Ocr;

namespace EasyGeneratePaper.Tests.App;

[Collection("App")]
public sealed class OcrRecognitionPageTests
{
    [Fact]
    public async Task SavedSettingsSurviveALogin_AndAfterRestartTheScanBecomesAWordFile()
    {
        // The server is started with this token, so recognition succeeds only if the saved token
        // is the one read back.
        using var server = new RemoteServerProcess("--OcrToken", "page-token");
        using (var first = new AppHost())
        {
            var settings = first.Get<OcrRecognitionViewModel>();
            settings.OwnApiBaseUrl = server.BaseUrl;
            settings.OwnApiToken = "page-token";
            settings.SaveSettingsCommand.Execute(null);
            // A login stores its credential through the same settings service, and the OCR
            // settings must outlive it.
            first.Get<ILocalSettingsService>().SaveLoginCredential("13800000001", "");
        }

        var dialogs = new PickedPaths();
        using var host = new AppHost(dialogs);
        dialogs.File = OcrRecognitionTests.WritePdf(host.Root, 1);
        dialogs.Folder = Path.Combine(host.Root, "out");
        var page = host.Get<OcrRecognitionViewModel>();

        await page.SelectSourceFileCommand.ExecuteAsync(null);
        page.SelectExportFolderCommand.Execute(null);
        await page.RecognizeCommand.ExecuteAsync(null);

        // The status text is the assertion message, so a failure shows what the page reported.
        Assert.True(page.StatusLevel == OcrStatusLevel.Success, page.StatusText);
        using var docx = WordprocessingDocument.Open(Path.Combine(dialogs.Folder, "scan-1.docx"), false);
        Assert.Contains("Scanned exam page 42", docx.MainDocumentPart!.Document!.Body!.InnerText);
    }

    /// <summary>The file and folder the user picks.</summary>
    private sealed class PickedPaths : IFileDialogService
    {
        public string? File { get; set; }
        public string? Folder { get; set; }
        public string? PickOcrSourceFile() => File;
        public string? PickOcrExportFolder(string title = "选择导出文件夹") => Folder;
        /// <summary>
        /// Every other dialog throws, so the test fails if the page asks for anything beyond these
        /// two picks.
        /// </summary>
        public string? PickOpenExcelFile() => throw new NotSupportedException();
        public string? PickOpenWordFile() => throw new NotSupportedException();
        public string? PickOpenDocxFile() => throw new NotSupportedException();
        public string? PickSaveExcelFile(string suggestedFileName) => throw new NotSupportedException();
        public string? PickFolder() => throw new NotSupportedException();
    }
}
