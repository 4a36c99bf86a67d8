/*
 * Sorts OCR failures into retryable and non-retryable ones, and turns HTTP status codes, API
 * business codes and server messages into user-facing Chinese messages. IsTransient checks the
 * business code first and then the HTTP status. IsTransientException walks an exception's inner
 * chain. Describe prefers a built-in message per code, then falls back by status and server text.
 * The class is static and stateless; its only shared data are the code constants used by both the
 * judging and describing methods.
 */
namespace EasyGeneratePaper.Services.Implementations.Ocr;

/// <summary>
/// OCR 识别错误瞬时性判定（限流/异常兜底）。
/// <para>
/// 瞬时性错误（遇到即可重试）：
/// <list type="bullet">
///   <item><description><c>10010</c> 队列已满（任务提交阶段）；</description></item>
///   <item><description><c>12002</c> 请求过于频繁；</description></item>
///   <item><description>网络错误 / 超时 / HTTP 5xx。</description></item>
/// </list>
/// 非瞬时性错误（直接提示不重试）：文件类错误（10001 / 10002 / 10003 / 10004 / 10005 / 10006 / 11003）、
/// 参数错误（10007 / 10008 / 10009）、配额不足（12001）、任务不存在 / 过期（11001 / 11002）。
/// </para>
/// </summary>
public static class OcrTransientErrorClassifier
{
    /// <summary>队列已满（任务提交阶段）。</summary>
    public const int CodeQueueFull = 10010;

    /// <summary>请求过于频繁。</summary>
    public const int CodeRateLimited = 12002;

    /// <summary>服务端解析文件失败。</summary>
    public const int CodeParseFailed = 11003;

    // ------------------------------------------------------------------
    // 判定
    // ------------------------------------------------------------------

    /// <summary>判断 HTTP / 业务错误是否属于瞬时性（可重试）错误。</summary>
    /// <param name="httpStatusCode">HTTP 状态码。</param>
    /// <param name="apiCode">API 业务 <c>code</c>；解析失败 / 无法判定时为 <c>null</c>。</param>
    public static bool IsTransient(int httpStatusCode, int? apiCode)
    {
        // A null apiCode becomes 0 here, which matches neither constant, so it falls through to
        // the HTTP checks. A matching business code wins whatever the status, e.g. HTTP 200 with
        // code 12002 is transient.
        if (apiCode.GetValueOrDefault() == CodeQueueFull || apiCode.GetValueOrDefault() == CodeRateLimited)
        {
            return true;
        }

        // Any status from 500 upward counts, including values above 599.
        if (httpStatusCode >= 500)
        {
            return true;
        }

        // HTTP 429 同样视为限流，进行重试。
        if (httpStatusCode == 429)
        {
            return true;
        }

        // Everything else is not retried, including 401 and quota code 12001.
        return false;
    }

    /// <summary>
    /// 判断网络异常（<see cref="HttpRequestException"/> / 超时 / <see cref="TaskCanceledException"/>）是否瞬时性错误。
    /// </summary>
    public static bool IsTransientException(Exception ex, CancellationToken ct = default)
    {
        // Arm order matters. A TaskCanceledException (such as a timeout) is retried only if the
        // caller's token is not cancelled. Unmatched exceptions recurse into InnerException, so a
        // wrapper around an HttpRequestException is transient.
        return ex switch
        {
            null => false,
            TaskCanceledException => !ct.IsCancellationRequested,
            OperationCanceledException when ct.IsCancellationRequested => false,
            HttpRequestException => true,
            System.Net.Sockets.SocketException => true,
            _ => ex.InnerException != null && IsTransientException(ex.InnerException, ct)
        };
    }

    /// <summary>
    /// 将错误码 / HTTP 失败 / 异常转换为用户可读的中文提示。
    /// </summary>
    /// <param name="httpStatusCode">HTTP 状态码；非 200。</param>
    /// <param name="apiCode">API 返回的业务 <c>code</c>；可为 null。</param>
    /// <param name="serverMsg">服务端返回的 <c>msg</c>；若 <paramref name="apiCode"/> 可识别则优先使用内置提示。</param>
    public static string Describe(int httpStatusCode, int? apiCode, string? serverMsg)
    {
        // Known codes take precedence over HTTP status and serverMsg; unknown or null codes yield
        // null.
        var byCode = apiCode switch
        {
            // 1xxxx 提交阶段参数类错误
            10001 => "文件为空，请更换文件后重试。",
            10002 => "文件下载地址无法识别，请重新选择本地文件。",
            10003 => "文件大小超过服务上限（50MB），请压缩后重试。",
            10004 => "文件格式不受支持，仅支持 PDF、JPG、PNG。",
            10005 => "文件内容无法解析，文件可能已损坏，请更换文件。",
            10006 => "文件页数超过服务上限，请拆分后重试。",
            10007 => "识别模型参数错误，请联系技术支持。",
            10008 => "识别请求参数错误，请联系技术支持。",
            10009 => "批量任务数量超限，请分批处理。",
            11001 => "识别任务不存在，请重新提交。",
            11002 => "识别任务已过期，请重新提交。",
            CodeParseFailed => "服务端解析文件失败，文件可能已损坏或含不支持的内容。",
            12001 => "今日识别页数已达上限，请明天再试。",
            CodeQueueFull => "识别服务繁忙（提交队列已满）。",
            CodeRateLimited => "识别请求过于频繁，请稍后再试。",
            _ => null
        };

        if (byCode != null)
        {
            return byCode;
        }

        // E.g. HTTP 401 with a null code returns this message even when serverMsg is set.
        if (httpStatusCode == 401)
        {
            return "识别服务鉴权失败，请检查 Token 配置。";
        }

        if (httpStatusCode >= 500)
        {
            return "识别服务暂时不可用，请稍后重试。";
        }

        // serverMsg is reached only for unknown codes with a status that is neither 401 nor 500 or
        // above.
        if (!string.IsNullOrWhiteSpace(serverMsg))
        {
            return serverMsg;
        }

        // Final fallback, e.g. HTTP 404 with a blank message.
        return $"识别服务返回异常（HTTP {httpStatusCode}），请稍后重试。";
    }
}
