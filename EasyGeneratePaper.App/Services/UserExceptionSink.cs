using CommunityToolkit.Mvvm.DependencyInjection;
using EasyGeneratePaper.Common;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace EasyGeneratePaper.App.Services;

/// <summary>
/// 挂载到 Serilog 管道的日志事件接收器，把 <see cref="LogEventLevel.Error"/> 及以上的日志转为异常回传。
/// 关键约定：
/// 1. <see cref="ILogEventSink.Emit"/> 是同步方法，内部只能 fire-and-forget 调 <c>_ = ReportAsync(...)</c>，绝不阻塞调用线程；
/// 2. 内部失败只写 Warning 级别日志，不会再次进入本 Sink 的回传流程；
/// 3. 5 秒内重复的同一消息只回传一次，详见 <see cref="ShouldSkipByDedup"/>。
/// </summary>
public sealed class UserExceptionSink : ILogEventSink
{
    /// <summary>
    /// 同消息去重窗口：5 秒内同一消息仅回传一次，避免批量重复回传冲垮后端。
    /// </summary>
    private static readonly TimeSpan DedupWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// These start at zero, so the first message is never skipped because now minus zero is far
    /// beyond the window.
    /// </summary>
    private long _lastReportedAtTicks;
    private int _lastMessageHash;

    /// <summary>
    /// 由 Serilog 管道调用（日志发生线程上），必须尽快返回，不做任何阻塞等待。
    /// 内部异常均被 <c>try/catch</c> 吞掉，不传播回 Serilog 引擎。
    /// </summary>
    public void Emit(LogEvent logEvent)
    {
        if (logEvent.Level < LogEventLevel.Error)
        {
            // 仅处理 Error 及以上
            return;
        }

        try
        {
            // The dedup key is the full exception text, including the stack trace, or the rendered
            // message when there is no exception.
            var exceptionText = logEvent.Exception?.ToString() ?? logEvent.RenderMessage();
            if (ShouldSkipByDedup(exceptionText))
            {
                return;
            }

            // Services are resolved on each event rather than held, so reporting starts working
            // once the container has been configured.
            var reporter = Ioc.Default.GetService<IUserExceptionReporter>();
            if (reporter is null)
            {
                return;// DI 尚未就绪：静默丢弃
            }

            var provider = Ioc.Default.GetService<ICurrentUserProvider>();
            var user = provider?.Get();
            var payload = new UserException
            {
                UserNumber = user?.UserNumber ?? string.Empty,
                PhoneNumber = user?.Phone ?? string.Empty,
                ExceptionMessage = exceptionText,
                SoftwareVersion = SoftwareVersionInfo.Current,
                ExceptionTime = DateTime.Now
            };

            // Not awaited. ReportAsync catches every exception itself, so the discarded task never
            // faults.
            _ = reporter.ReportAsync(payload);// fire-and-forget
        }
        catch (Exception ex)
        {
            // Warning is below Error, so this entry stops at the level check and cannot loop back
            // into reporting.
            Log.Warning(ex, "异常回传 Sink 内部处理失败（不影响软件使用）：{Reason}", ex.Message);
        }
    }

    /// <summary>
    /// 判断本条消息是否应被去重跳过：消息哈希与上一条回传相同且 5 秒内再次出现 → 跳过。
    /// </summary>
    private bool ShouldSkipByDedup(string message)
    {
        var messageHash = StringComparer.Ordinal.GetHashCode(message);
        var now = DateTime.UtcNow.Ticks;

        var lastTimestamp = Interlocked.Read(ref _lastReportedAtTicks);
        var lastHash = Volatile.Read(ref _lastMessageHash);
        // Only the most recent message is tracked, so A, B, A within 5 seconds reports all three.
        if (messageHash == lastHash && (now - lastTimestamp) < DedupWindow.Ticks)
        {
            return true;// 命中去重：同内容且仍在 5 秒窗口内，跳过不回传
        }

        // 未命中去重窗口 → 更新去重状态（未来 5 秒内再出现相同消息则被跳过）
        Volatile.Write(ref _lastMessageHash, messageHash);
        Interlocked.Exchange(ref _lastReportedAtTicks, now);
        return false;
    }
}
