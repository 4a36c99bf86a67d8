/*
 * Runs delegates one at a time, in the order they are submitted, on a single background STA
 * thread. Each delegate gets a task that completes with its result, its exception or its
 * cancellation. RunLoop drains the blocking queue until Dispose closes it to new items. After
 * that, items already queued still run and then the thread ends.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>
/// 把 Office 自动化调用统一编送进一条专用 STA 线程，保证线程亲和：
/// COM 技术上按线程亲和，把所有调用编到同一条线程最稳妥。
/// </summary>
internal sealed class StaThreadExecutor : IDisposable
{
    private readonly BlockingCollection<System.Action> _queue = new BlockingCollection<System.Action>();
    private readonly Thread _thread;
    private volatile bool _disposed;

    public StaThreadExecutor(string name)
    {
        _thread = new Thread(RunLoop) { IsBackground = true, Name = name };
        // The apartment state must be set before Start, or the call throws.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    /// <summary>编送动作，返回 Task（异常与取消均转移）。</summary>
    public Task InvokeActionAsync(System.Action action)
    {
        // The null result is discarded; object? only lets the generic path be reused.
        return InvokeAsync<object?>(() => { action(); return null!; });
    }

    /// <summary>编送函数，返回 Task&lt;T&gt;。异常与取消均转移到返回的 Task，不泄漏到线程。</summary>
    public Task<T> InvokeAsync<T>(System.Func<T> func)
    {
        // Dispose can still run between this check and Add; the catch below handles that case.
        System.ObjectDisposedException.ThrowIf(_disposed, this);
        // Continuations of awaiting callers run elsewhere, not inline on the STA thread, where
        // they would hold up the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _queue.Add(() =>
            {
                // Every exception is caught inside the wrapper, so one failing delegate cannot end
                // RunLoop.
                try { tcs.SetResult(func()); }
                catch (System.OperationCanceledException oce) { tcs.TrySetCanceled(oce.CancellationToken); }
                catch (System.Exception ex) { tcs.TrySetException(ex); }
            });
        }
        catch (InvalidOperationException)
        {
            // 队列已关闭（STA 线程已退出）→ 避免返回永不完成的 Task
            tcs.TrySetException(new System.ObjectDisposedException("StaThreadExecutor", "转换引擎已销毁"));
        }
        return tcs.Task;
    }

    public void Dispose()
    {
        _disposed = true;
        // GetConsumingEnumerable ends only once the queue is empty, so queued actions still run
        // after this.
        _queue.CompleteAdding();
        // STA 线程专用于 Office 自动化，其生命周期等于进程，故不 Join
    }

    private void RunLoop()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
            action();
    }
}
