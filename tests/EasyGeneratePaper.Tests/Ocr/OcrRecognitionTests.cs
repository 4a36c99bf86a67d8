using DocumentFormat.OpenXml.Packaging;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Extensions;
using EasyGeneratePaper.Tests.Services;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace EasyGeneratePaper.Tests.Ocr;

public class OcrRecognitionTests
{
    private const string Token = "test-token";

    [Theory]
    [InlineData(OcrEngineKind.Paddle)]
    [InlineData(OcrEngineKind.OwnApi)]
    public async Task ScannedPdfBecomesWordFileThroughTheJobApi(OcrEngineKind engine)
    {
        using var server = new RemoteServerProcess("--OcrToken", Token);
        using var host = Host(server, engine, Token);
        var pdf = WritePdf(host.Root, 1);
        var progress = new ProgressLog();

        var artifacts = await host.Get<IOcrRecognitionService>()
            .RecognizeAsync(pdf, Path.Combine(host.Root, "out"), progress);

        Assert.Equal(1, artifacts.PageCount);
        using (var docx = WordprocessingDocument.Open(artifacts.DocxPath, false))
        {
            Assert.Contains("Scanned exam page 42", docx.MainDocumentPart!.Document!.Body!.InnerText);
        }

        var stages = progress.Items.Select(p => p.Stage).ToList();
        Assert.Equal(OcrStage.Submitting, stages[0]);
        Assert.Contains(OcrStage.Downloading, stages);
        if (engine == OcrEngineKind.Paddle)
        {
            Assert.Contains(progress.Items, p => p.Stage == OcrStage.Running && p.TotalPages == 1);
        }
    }

    [Fact]
    public async Task RefusedFilesAndFailedRequestsGiveTheUsersMessage()
    {
        using var server = new RemoteServerProcess("--OcrToken", Token);
        using var busy = new RemoteServerProcess("--OcrToken", Token, "--OcrTransientError", "true");

        using (var host = Host(server, OcrEngineKind.OwnApi, "wrong-token"))
        {
            var service = host.Get<IOcrRecognitionService>();
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => service.RecognizeAsync(WritePdf(host.Root, 1), host.Root));
            Assert.Equal("识别服务鉴权失败，请检查 Token 配置。", error.Message);

            var text = Path.Combine(host.Root, "page.txt");
            File.WriteAllText(text, "not a scan");
            Assert.Equal("仅支持 PDF、JPG、PNG 格式的文件。", (await service.ValidateAsync(text)).ErrorMessage);
            Assert.Equal("PDF 文件共 11 页，超过单次识别上限 10 页，请拆分后再试。",
                (await service.ValidateAsync(WritePdf(host.Root, 11))).ErrorMessage);
        }

        using (var host = Host(server, OcrEngineKind.Paddle, ""))
        {
            var progress = new ProgressLog();
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => host.Get<IOcrRecognitionService>().RecognizeAsync(WritePdf(host.Root, 1), host.Root, progress));
            Assert.Equal("未配置识别服务 Token，请先在设置中填写。", error.Message);
            Assert.Empty(progress.Items);
        }

        using (var host = Host(busy, OcrEngineKind.Paddle, Token))
        {
            var progress = new ProgressLog();
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => host.Get<IOcrRecognitionService>().RecognizeAsync(WritePdf(host.Root, 1), host.Root, progress));
            Assert.Equal("识别服务繁忙（提交队列已满）。", error.Message);
            Assert.Equal(3, progress.Items.Count(p => p.Stage == OcrStage.Submitting));
        }
    }

    /// <summary>The services as the program registers them, with the OCR settings pointing at the stand-in.</summary>
    private static ServicesHost Host(RemoteServerProcess server, OcrEngineKind engine, string token) => new(ocr =>
    {
        ocr.Engine = engine;
        ocr.Token = ocr.OwnApiToken = token;
        ocr.PaddleJobsEndpoint = server.BaseUrl + "/api/v2/ocr/jobs";
        ocr.OwnApiBaseUrl = server.BaseUrl;
        ocr.PollInterval = TimeSpan.FromMilliseconds(200);
        ocr.MaxSubmitRetries = 2;
        ocr.RetryBaseDelay = TimeSpan.FromMilliseconds(10);
    });

    private static string WritePdf(string folder, int pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        for (var i = 0; i < pages; i++)
        {
            builder.AddPage(PageSize.A4).AddText("Scanned exam page 42", 20, new PdfPoint(60, 700), font);
        }

        var path = Path.Combine(folder, $"scan-{pages}.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    private sealed class ProgressLog : IProgress<OcrProgress>
    {
        public List<OcrProgress> Items { get; } = [];

        public void Report(OcrProgress value)
        {
            lock (Items)
            {
                Items.Add(value);
            }
        }
    }
}
