// Stand-in for the program's back-end server and for the cloud OCR service (neither can be had
// here): one small ASP.NET Core app, started with --urls http://127.0.0.1:<port>.
// Back-end (RemoteServiceConfig's routes): the software parameters from the start options
// AppSoftwareVersion, UpdateInfo, QQGroup, AppUserGuideUrl, the folder --UpdateFolder served
// as a zip (GBK entry names) at /files/update.zip, and the three log posts, kept in memory and
// listed by a GET on the same path.
// OCR (the job API of PaddleOcrApiContracts): POST /api/v2/ocr/jobs and GET /api/v2/ocr/jobs/{id}
// for the Paddle engine, POST /api/v2/ocr/recognize (one request, answered when done) for the
// OwnApi engine; both under "Authorization: bearer --OcrToken". Each page goes to tesseract
// (PDF pages through pdftoppm); the recognized text is the markdown. --OcrTransientError true
// makes every OCR submit answer 503 with code 10010 (queue full).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using RemoteServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var config = app.Configuration;
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

app.MapGet("/api/sysParameterStore/getSoftwareBaseInfo", () =>
{
    var names = new[] { "AppSoftwareVersion", "UpdateInfo", "QQGroup", "AppUserGuideUrl" };
    var data = names.Where(n => config[n] is not null)
        .Select(n => new { parameterName = n, parameterValue = config[n] })
        .Append(new { parameterName = "AppUpdateFileDownLoadUrl", parameterValue = (string?)"/files/update.zip" });
    return Results.Json(new { code = 0, message = "成功", data });
});

app.MapGet("/files/update.zip", () =>
{
    if (config["UpdateFolder"] is not { } folder || !Directory.Exists(folder))
    {
        return Results.NotFound();
    }

    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Optimal, false, Encoding.GetEncoding(936));
    return Results.File(zip.ToArray(), "application/zip", "update.zip");
});

var logs = new ConcurrentDictionary<string, ConcurrentQueue<JsonElement>>();
foreach (var path in new[]
         {
             "/api/userLoginLog/saveUserLoginLog",
             "/api/userException/saveUserException",
             "/api/userGeneratePaperLog/saveUserGeneratePaperLog"
         })
{
    app.MapPost(path, (JsonElement body) =>
    {
        logs.GetOrAdd(path, _ => new()).Enqueue(body);
        return Results.Json(new { code = 0, message = "成功" });
    });
    app.MapGet(path, () => Results.Json(logs.GetOrAdd(path, _ => new()).ToArray()));
}

var jobs = new OcrJobs(config["OcrToken"] ?? string.Empty, config.GetValue<bool>("OcrTransientError"));
app.MapPost("/api/v2/ocr/jobs", (HttpRequest request) => jobs.SubmitAsync(request, wait: false));
app.MapPost("/api/v2/ocr/recognize", (HttpRequest request) => jobs.SubmitAsync(request, wait: true));
app.MapGet("/api/v2/ocr/jobs/{id}", (string id, HttpRequest request) => jobs.Status(id, request));
app.MapGet("/api/v2/ocr/results/{id}.jsonl", (string id) => jobs.Result(id, jsonl: true));
app.MapGet("/api/v2/ocr/results/{id}.md", (string id) => jobs.Result(id, jsonl: false));

app.Run();
