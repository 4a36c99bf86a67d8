/*
 * Carries a service call's outcome as a success flag, a ResultCode and an optional message. The
 * generic subclass adds a payload. The Ok and Fail factories keep Success and Code consistent with
 * each other.
 */
namespace EasyGeneratePaper.Services.Common;

public class ServiceResult
{
    public bool Success { get; init; }

    public ResultCode Code { get; init; }

    public string? Message { get; init; }

    public static ServiceResult Ok(string? message = null) => new()
    {
        Success = true,
        Code = ResultCode.Success,
        Message = message,
    };

    public static ServiceResult Fail(ResultCode code, string message) => new()
    {
        Success = false,
        Code = code,
        Message = message,
    };
}

/// <summary>携带数据的同步业务结果。</summary>
public sealed class ServiceResult<T> : ServiceResult
{
    public T? Data { get; init; }

    public static ServiceResult<T> Ok(T data, string? message = null) => new()
    {
        Success = true,
        Code = ResultCode.Success,
        Message = message,
        Data = data,
    };

    /// <summary>
    /// new hides the base Fail so that calls through ServiceResult&lt;T&gt; get the typed result.
    /// Data stays default, which is null for reference types.
    /// </summary>
    public new static ServiceResult<T> Fail(ResultCode code, string message) => new()
    {
        Success = false,
        Code = code,
        Message = message,
        Data = default,
    };
}
