/*
 * Holds the System.Text.Json DTOs for a cloud OCR service used in three steps: submitting a job,
 * polling its status and reading a JSONL result. Submit and status responses share one envelope of
 * code, msg, traceId and data, where data carries the job id or the job state. A finished status
 * links the result through JsonUrl or MdUrl, and each JSONL line deserializes to JsonlLine, whose
 * layout results hold markdown text and an image map. JobState gives the strings to compare State
 * against.
 */
using System.Text.Json.Serialization;

namespace EasyGeneratePaper.Services.Implementations.Ocr;

/// <summary>
/// 云端 OCR 接口的 JSON 契约 (PaddleOCR 风格):提交/轮询/下载结果三段式。
/// 只保留 service 真正用到的字段, 上游额外字段一律忽略。字段名通过 <see cref="JsonPropertyNameAttribute"/> 显式指定。
/// </summary>
internal static class PaddleOcrApiContracts
{
    /// <summary>提交任务响应: code 非 0 视为失败, data.jobId 用于后续轮询。</summary>
    internal sealed class SubmitJobResponse
    {
        /// <summary>
        /// Nullable, so a missing code stays null and is not read as zero.
        /// </summary>
        [JsonPropertyName("code")] public int? Code { get; set; }
        [JsonPropertyName("msg")] public string? Msg { get; set; }
        [JsonPropertyName("traceId")] public string? TraceId { get; set; }
        /// <summary>
        /// Typed per response: SubmitJobData here, JobStatusData in the polling response.
        /// </summary>
        [JsonPropertyName("data")] public SubmitJobData? Data { get; set; }
    }

    internal sealed class SubmitJobData
    {
        [JsonPropertyName("jobId")] public string? JobId { get; set; }
    }

    /// <summary>任务轮询响应: state ∈ {pending, running, done, failed}, resultUrl 仅 done 时非空。</summary>
    internal sealed class JobStatusResponse
    {
        [JsonPropertyName("code")] public int? Code { get; set; }
        [JsonPropertyName("msg")] public string? Msg { get; set; }
        [JsonPropertyName("traceId")] public string? TraceId { get; set; }
        [JsonPropertyName("data")] public JobStatusData? Data { get; set; }
    }

    internal sealed class JobStatusData
    {
        /// <summary>
        /// Kept as a plain string, so a state outside the JobState constants still deserializes.
        /// </summary>
        [JsonPropertyName("state")] public string? State { get; set; }
        [JsonPropertyName("errorMsg")] public string? ErrorMsg { get; set; }
        [JsonPropertyName("extractProgress")] public ExtractProgress? ExtractProgress { get; set; }
        [JsonPropertyName("resultUrl")] public ResultUrl? ResultUrl { get; set; }
    }

    internal sealed class ExtractProgress
    {
        [JsonPropertyName("totalPages")] public int? TotalPages { get; set; }
        /// <summary>
        /// Together with TotalPages this can give a completed fraction, for example 3 of 12 pages
        /// is 25%.
        /// </summary>
        [JsonPropertyName("extractedPages")] public int? ExtractedPages { get; set; }
        /// <summary>
        /// Start and end times stay raw strings; no date parsing happens during deserialization.
        /// </summary>
        [JsonPropertyName("startTime")] public string? StartTime { get; set; }
        [JsonPropertyName("endTime")] public string? EndTime { get; set; }
    }

    internal sealed class ResultUrl
    {
        /// <summary>jsonl 格式结果 URL (每行一个 JSON)。</summary>
        [JsonPropertyName("jsonUrl")] public string? JsonUrl { get; set; }

        /// <summary>纯 markdown 格式结果 URL。</summary>
        [JsonPropertyName("mdUrl")] public string? MdUrl { get; set; }
    }

    /// <summary>jsonl 单行: 当前只关心 result.layoutParsingResults[0].markdown。</summary>
    internal sealed class JsonlLine
    {
        [JsonPropertyName("result")] public JsonlResult? Result { get; set; }
    }

    internal sealed class JsonlResult
    {
        [JsonPropertyName("layoutParsingResults")] public List<LayoutParsingResult>? LayoutParsingResults { get; set; }
    }

    internal sealed class LayoutParsingResult
    {
        [JsonPropertyName("markdown")] public MarkdownPayload? Markdown { get; set; }
    }

    internal sealed class MarkdownPayload
    {
        /// <summary>markdown 主体。</summary>
        [JsonPropertyName("text")] public string? Text { get; set; }

        /// <summary>键为相对 markdown 的图片路径, 值为图片 URL。</summary>
        [JsonPropertyName("images")] public Dictionary<string, string>? Images { get; set; }
    }

    /// <summary>任务状态字符串常量。</summary>
    internal static class JobState
    {
        /// <summary>
        /// Lower-case strings that mirror the values carried in JobStatusData.State.
        /// </summary>
        public const string Pending = "pending";
        public const string Running = "running";
        public const string Done = "done";
        public const string Failed = "failed";
    }
}
