/*
 * Replaces an installed application with files from a content directory, driven by a four-line
 * manifest passed after --manifest: content root, install directory, program path and the PID of
 * the running program. Main reads the manifest and sends the log to Temp/updater.log under the
 * install directory. It then waits for that PID to exit, copies the content tree over the install
 * directory, launches the program and deletes the folder holding the manifest. The shared _logPath
 * stays empty until the manifest is read, so failures before that point show only in the exit
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace EasyGeneratePaper.Updater
{
    /// <summary>
    /// EasyGeneratePaper 自动更新辅助程序。
    /// 用法：--manifest &lt;path&gt; 读取清单文件（每行一项）：
    ///   内容根目录、安装目录、主程序路径、主进程 PID。
    /// 流程：等待主进程退出 → 复制新版本 → 启动主程序 → 清理更新临时目录。
    /// </summary>
    internal static class Program
    {
        private const int MaxCopyRetries = 10;
        private const int CopyRetryDelayMs = 500;

        private static string _logPath = string.Empty;

        /// <summary>
        /// Exit codes: 0 success, 1 bad arguments, 2 manifest missing, 3 fewer than four manifest
        /// lines, 99 any exception escaping the update steps. Lines past the fourth are ignored.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 2 || !string.Equals(args[0], "--manifest", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            string manifestPath = args[1];
            try
            {
                if (!File.Exists(manifestPath))
                {
                    return 2;
                }

                var lines = File.ReadAllLines(manifestPath);
                if (lines.Length < 4)
                {
                    return 3;
                }

                string sourceRoot = lines[0];
                string targetRoot = lines[1];
                string mainExe = lines[2];
                string pidText = lines[3];

                // Until this assignment Log writes nothing, which is why the early returns above
                // leave no log entry.
                _logPath = Path.Combine(targetRoot, "Temp", "updater.log");
                Log("更新器启动：内容根目录=" + sourceRoot + "，安装目录=" + targetRoot);

                // Waiting comes first so the copy below meets fewer files still held open by the
                // exiting program.
                WaitForMainProcessExit(pidText);

                CopyDirectory(sourceRoot, targetRoot);

                Log("启动主程序：" + mainExe);
                ProcessStartInfo startInfo = new()
                {
                    FileName = mainExe,
                    WorkingDirectory = targetRoot,
                    UseShellExecute = true
                };
                // The program is started before the cleanup below, so a cleanup failure cannot
                // stop it from running.
                Process.Start(startInfo);

                CleanupUpdateDirectory(manifestPath);
                Log("更新完成");
                return 0;
            }
            catch (Exception ex)
            {
                Log($"更新过程发生未处理异常：{ex}");
                return 99;
            }
        }

        private static void WaitForMainProcessExit(string pidText)
        {
            // A PID that does not parse is not fatal; copying goes ahead without waiting.
            if (!int.TryParse(pidText, out int parentPid))
            {
                Log("主进程 PID 解析失败（" + pidText + "），跳过等待直接复制");
                return;
            }

            // GetProcessById throws ArgumentException when no process has that id, which counts as
            // already exited; any other error is logged and the update continues.
            try
            {
                using Process parent = Process.GetProcessById(parentPid);
                Log($"等待主进程 {parentPid} 退出...");
                parent.WaitForExit();
                Log("主进程已退出");
            }
            catch (ArgumentException)
            {
                // 进程已退出
                Log("主进程已不存在，视为已退出");
            }
            catch (Exception ex)
            {
                Log("等待主进程退出异常（继续执行替换）：" + ex.Message);
            }
        }

        private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
        {
            if (!Directory.Exists(sourceDirectory))
            {
                Log("内容根目录不存在：" + sourceDirectory + "，跳过复制");
                return;
            }

            // Every subdirectory is created before any file is copied, so empty folders are
            // mirrored too. Files already in the target but absent from the source are left in
            // place.
            Directory.CreateDirectory(destinationDirectory);

            foreach (string subDirectory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                string relativePath = Path.GetRelativePath(sourceDirectory, subDirectory);
                Directory.CreateDirectory(Path.Combine(destinationDirectory, relativePath));
            }

            string selfPath = Environment.ProcessPath;
            foreach (string file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                string relativePath = Path.GetRelativePath(sourceDirectory, file);
                string destinationPath = Path.Combine(destinationDirectory, relativePath);

                // The updater does not overwrite its own executable. Full paths are compared
                // without regard to case, and the check is skipped when ProcessPath is null or
                // empty.
                if (!string.IsNullOrEmpty(selfPath)
                    && string.Equals(Path.GetFullPath(destinationPath), Path.GetFullPath(selfPath), StringComparison.OrdinalIgnoreCase))
                {
                    Log("跳过更新器自身文件：" + relativePath);
                }
                else
                {
                    CopyFileWithRetry(file, destinationPath);
                }
            }
        }

        private static void CopyFileWithRetry(string sourcePath, string destinationPath)
        {
            // 主程序刚退出时文件可能仍被占用，按固定间隔重试，用尽次数后抛出最后一次异常。
            for (int attempt = 1; ; attempt++)
            {
                // Attempts 1 to 9 that fail with IOException or UnauthorizedAccessException are
                // logged and retried after 500 ms. On attempt 10 the filter is false, so the
                // exception reaches Main, which returns 99. That allows at most about 4.5 s of
                // waiting per file, and other exception types escape at once.
                try
                {
                    File.Copy(sourcePath, destinationPath, true);
                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < MaxCopyRetries)
                {
                    Log($"复制文件失败（第 {attempt} 次），稍后重试：{destinationPath}，{ex.Message}");
                    Thread.Sleep(CopyRetryDelayMs);
                }
            }
        }

        private static void CleanupUpdateDirectory(string manifestPath)
        {
            try
            {
                // The whole folder that contains the manifest is deleted recursively, not just the
                // manifest file.
                string updateDirectory = Path.GetDirectoryName(manifestPath);
                if (!string.IsNullOrEmpty(updateDirectory) && Directory.Exists(updateDirectory))
                {
                    Directory.Delete(updateDirectory, true);
                    Log("已清理更新临时目录：" + updateDirectory);
                }
            }
            catch (Exception ex)
            {
                Log("清理更新临时目录失败（可忽略）：" + ex.Message);
            }
        }

        private static void Log(string message)
        {
            // Every failure is swallowed, so a log write can never abort the update.
            try
            {
                if (string.IsNullOrEmpty(_logPath))
                {
                    return;
                }

                string logDirectory = Path.GetDirectoryName(_logPath);
                if (!string.IsNullOrEmpty(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                File.AppendAllText(_logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}", Encoding.UTF8);
            }
            catch
            {
                // 忽略
            }
        }
    }
}
