// Stand-in for the cloud OCR service's job API (PaddleOcrApiContracts' shapes): keeps the jobs in
// memory and recognizes each page with Debian's tesseract (PDF pages rendered by pdftoppm).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace RemoteServer;

public sealed class OcrJobs(string token, bool transientError)
{
    private sealed class Job
    {
        public string State = "pending";
        public int? TotalPages;
        public int ExtractedPages;
        public string? StartTime, EndTime, ErrorMsg;
        public readonly List<string> Pages = [];
        public Task Work = Task.CompletedTask;
    }

    private readonly ConcurrentDictionary<string, Job> _jobs = new();

    public async Task<IResult> SubmitAsync(HttpRequest request, bool wait)
    {
        if (!Authorized(request))
        {
            return Error(StatusCodes.Status401Unauthorized, 401, "Unauthorized: invalid token");
        }

        if (transientError)
        {
            return Error(StatusCodes.Status503ServiceUnavailable, 10010, "job queue is full");
        }

        var form = await request.ReadFormAsync();
        if (form.Files["file"] is not { Length: > 0 } file)
        {
            return Error(StatusCodes.Status400BadRequest, 10001, "file is empty");
        }

        var dir = Directory.CreateTempSubdirectory("ocr-job-").FullName;
        var source = Path.Combine(dir, "source" + Path.GetExtension(file.FileName).ToLowerInvariant());
        await using (var stream = File.Create(source))
        {
            await file.CopyToAsync(stream);
        }

        var id = Guid.NewGuid().ToString("N");
        var job = new Job();
        _jobs[id] = job;
        job.Work = Task.Run(() => Recognize(job, dir, source));
        if (!wait)
        {
            return Results.Json(new { code = 0, msg = "Success", traceId = id, data = new { jobId = id } });
        }

        await job.Work;
        return Status(id, request);
    }

    public IResult Status(string id, HttpRequest request)
    {
        if (!Authorized(request))
        {
            return Error(StatusCodes.Status401Unauthorized, 401, "Unauthorized: invalid token");
        }

        if (!_jobs.TryGetValue(id, out var job))
        {
            return Error(StatusCodes.Status404NotFound, 11001, "job not found");
        }

        var results = $"{request.Scheme}://{request.Host}/api/v2/ocr/results/{id}";
        return Results.Json(new
        {
            code = 0,
            msg = "Success",
            traceId = id,
            data = new
            {
                jobId = id,
                state = job.State,
                errorMsg = job.ErrorMsg,
                extractProgress = new { totalPages = job.TotalPages, extractedPages = job.ExtractedPages, startTime = job.StartTime, endTime = job.EndTime },
                resultUrl = job.State == "done" ? new { jsonUrl = results + ".jsonl", mdUrl = results + ".md" } : null
            }
        });
    }

    public IResult Result(string id, bool jsonl)
    {
        if (!_jobs.TryGetValue(id, out var job) || job.State != "done")
        {
            return Results.NotFound();
        }

        // jsonl: one line a page, result.layoutParsingResults[0].markdown.{text, images}; tesseract gives no images.
        var text = jsonl
            ? string.Join('\n', job.Pages.Select(page => JsonSerializer.Serialize(new
            {
                result = new { layoutParsingResults = new[] { new { markdown = new { text = page, images = new Dictionary<string, string>() } } } }
            })))
            : string.Join("\n\n", job.Pages);
        return Results.Text(text, jsonl ? "application/jsonl" : "text/markdown");
    }

    private bool Authorized(HttpRequest request) =>
        string.Equals(request.Headers.Authorization.ToString(), "bearer " + token, StringComparison.OrdinalIgnoreCase)
        && token.Length > 0;

    private static IResult Error(int status, int code, string msg) =>
        Results.Json(new { code, msg, traceId = Guid.NewGuid().ToString("N") }, statusCode: status);

    private static void Recognize(Job job, string dir, string source)
    {
        try
        {
            job.StartTime = DateTime.Now.ToString("s");
            job.State = "running";
            var images = new List<string> { source };
            if (source.EndsWith(".pdf"))
            {
                Run("pdftoppm", "-r", "300", "-png", source, Path.Combine(dir, "page"));
                images = Directory.GetFiles(dir, "page*.png").Order().ToList();
            }

            job.TotalPages = images.Count;
            foreach (var image in images)
            {
                // Each page's text is tesseract's plain output, so the markdown carries no
                // headings, tables or images, where the service's layout parsing returns them in
                // its markdown.
                job.Pages.Add(Run("tesseract", image, "stdout", "-l", "chi_sim+eng").Trim());
                job.ExtractedPages++;
            }

            job.EndTime = DateTime.Now.ToString("s");
            job.State = "done";
        }
        catch (Exception ex)
        {
            job.ErrorMsg = ex.Message;
            job.State = "failed";
        }
    }

    private static string Run(string program, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{program}: {stderr.Result}");
    }
}
