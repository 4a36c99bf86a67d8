/*
 * Starts the CefSharp browser engine once per process, with its cache folder and log file placed
 * under the application directory, warning-level logging, all-bits-set (opaque white in ARGB)
 * background and GPU use turned off. Initialize and Shutdown share one flag. A failed start is
 * logged rather than thrown, so callers carry on and a later Initialize call can try again.
 */
using System;
using System.IO;
using CefSharp;
using CefSharp.Wpf;
using Serilog;

namespace EasyGeneratePaper.App.Services;

/// <summary>
/// CefSharp 全局静态初始化器。
/// 必须在 CefSharp.Wpf.ChromiumWebBrowser 控件首次被加载前调用 Initialize()；通过内部布尔标记防止重复初始化。
/// </summary>
internal static class CefSharpBootstrapper
{
    /// <summary>
    /// Set only after Cef.Initialize returns true and cleared by Shutdown, so after a failed start
    /// it stays false.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// 幂等初始化 CefSharp 全局内核。
    /// 将 CachePath 显式设置到程序目录下的 CefCache 文件夹。
    /// </summary>
    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        try
        {
            var cachePath = Path.Combine(AppContext.BaseDirectory, "CefCache");

            var cefSettings = new CefSettings();
            cefSettings.CachePath = cachePath;
            cefSettings.LogFile = Path.Combine(AppContext.BaseDirectory, "Logs", "cef.log");
            cefSettings.LogSeverity = LogSeverity.Warning;
            cefSettings.BackgroundColor = uint.MaxValue;

            // 禁用 GPU 加速与 GPU 合成
            cefSettings.CefCommandLineArgs["disable-gpu"] = "1";
            cefSettings.CefCommandLineArgs["disable-gpu-compositing"] = "1";

            // Both a false return and a thrown exception leave the flag false and are only logged.
            if (!Cef.Initialize(cefSettings))
            {
                Log.Error("CefSharp 初始化失败（Cef.Initialize 返回 false），预览试卷题目卡片将无法渲染");
                return;
            }

            _initialized = true;
            Log.Information("CefSharp 内核初始化完成（CachePath={CachePath}）", cachePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "CefSharp 初始化异常，预览试卷题目卡片将无法渲染");
        }
    }

    /// <summary>
    /// 关闭 CefSharp 内核，释放资源。
    /// </summary>
    public static void Shutdown()
    {
        if (!_initialized)
        {
            return;
        }

        try
        {
            Cef.Shutdown();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "CefSharp 关闭异常");
        }
        finally
        {
            // Cleared in finally so the flag reads false afterwards even if Cef.Shutdown throws.
            _initialized = false;
        }
    }
}
