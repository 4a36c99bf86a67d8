/*
 * Keeps a handle on the one Office process that a caller-supplied action starts, so that the
 * process can be force-killed later. CaptureNewProcess holds a global lock while it records the
 * PIDs of processes with the configured name, runs the action, and binds to a PID that shows up
 * only afterwards. Kill ends the bound process tree at most once, under the per-instance lock, and
 * IsKilled reports whether that has happened. Each new capture disposes the previous binding and
 * clears the killed flag.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>
/// Office 跨进程无法注入 CancellationToken，超时/取消的兜底是"强杀 Office 进程"。
/// 由本守卫负责：创建时快照进程表，创建后 diff 捕获。
/// </summary>
internal sealed class OfficeProcessGuard
{
    /// <summary>创建 Office 进程时的全局锁——避免并发转换下快照 diff 串扰。</summary>
    private static readonly object CaptureLock = new object();

    private readonly string _processName;
    private readonly ILogger _logger;

    private Process? _process;
    /// <summary>
    /// Volatile so IsKilled can be read without taking _sync; it is only written inside _sync.
    /// </summary>
    private volatile bool _killed;
    private readonly object _sync = new object();

    public OfficeProcessGuard(string processName, ILogger logger)
    {
        _processName = processName;
        _logger = logger;
    }

    internal bool IsKilled => _killed;

    /// <summary>
    /// 快照当前进程表，执行 createProcess，再 diff 捕获新进程。
    /// 整个序列套 CaptureLock，避免并发转换的捕获串扰。
    /// </summary>
    internal void CaptureNewProcess(System.Action createProcess)
    {
        lock (CaptureLock)
        {
            var snapshot = GetProcessIds();
            createProcess();
            BindNewProcess(snapshot);
        }
    }

    private void BindNewProcess(HashSet<int> snapshot)
    {
        var after = GetProcessIds();
        var newPids = new List<int>();
        foreach (var pid in after)
        {
            if (!snapshot.Contains(pid)) newPids.Add(pid);
        }

        lock (_sync)
        {
            // The old binding is cleared before the new lookup, so a failed capture leaves
            // _process null and Kill does nothing, instead of killing an earlier process.
            var old = _process;
            _process = null;
            _killed = false;
            old?.Dispose();

            if (newPids.Count == 0)
            {
                _logger.LogWarning(
                    "未捕获到 Office 进程（进程名 {ProcessName}），可能复用了已有实例，超时/取消强杀将不可用",
                    _processName);
                return;
            }

            // 取最新的 PID（通常只有一个）
            var pid = newPids[newPids.Count - 1];
            try
            {
                // If the process has already exited, GetProcessById throws. Both catch blocks
                // below then leave _process null.
                _process = Process.GetProcessById(pid);
                _killed = false;
                _logger.LogInformation("已捕获 Office 进程：{ProcessName} PID={Pid}", _processName, pid);
            }
            catch (System.ArgumentException ex)
            {
                _logger.LogWarning(ex, "捕获 Office 进程失败（进程可能已退出）：PID={Pid}", pid);
            }
            catch (System.InvalidOperationException ex)
            {
                _logger.LogWarning(ex, "捕获 Office 进程失败（进程可能已退出）：PID={Pid}", pid);
            }
        }
    }

    /// <summary>强杀已捕获的 Office 进程（超时/取消时调用）；未捕获或已强杀时不做任何事。</summary>
    internal void Kill()
    {
        lock (_sync)
        {
            // A second Kill after a successful one returns here, so repeated timeout and cancel
            // signals are harmless.
            if (_process is null || _killed) return;
            try
            {
                // entireProcessTree also ends child processes. _killed is set only after Kill
                // returns, so a failed attempt can be retried.
                _process.Kill(entireProcessTree: true);
                _killed = true;
                _logger.LogWarning("已强制终止 Office 进程：{ProcessName} PID={Pid}", _processName, _process.Id);
            }
            catch (Exception ex) when (ex is Win32Exception or System.InvalidOperationException)
            {
                _logger.LogWarning(ex, "强制终止 Office 进程失败（进程可能已退出）：{ProcessName}", _processName);
            }
        }
    }

    /// <summary>
    /// Enumeration failures are logged and swallowed, so the caller gets whatever PIDs were read,
    /// possibly none, rather than an exception.
    /// </summary>
    private HashSet<int> GetProcessIds()
    {
        var set = new HashSet<int>();
        try
        {
            foreach (var p in Process.GetProcessesByName(_processName))
            {
                set.Add(p.Id);
                // Only the int PID is kept; each Process object is disposed as soon as its Id has
                // been read.
                p.Dispose();
            }
        }
        catch (Win32Exception ex)
        {
            _logger.LogWarning(ex, "枚举 Office 进程失败（可忽略）：{ProcessName}", _processName);
        }
        catch (System.InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "枚举 Office 进程失败（可忽略）：{ProcessName}", _processName);
        }
        return set;
    }
}
