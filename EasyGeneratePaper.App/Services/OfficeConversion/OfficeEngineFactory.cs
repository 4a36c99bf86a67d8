/*
 * Chooses and builds the conversion engine for this machine. Create runs the detection under a
 * lock and maps a detected Word to a NetOfficeWordEngine for process "WINWORD" and WPS to a
 * WpsComEngine with its ProgID and process "wps". Any other result throws. Detect can be called
 * alone and only queries the detector.
 */
using EasyGeneratePaper.App.Services.OfficeConversion;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Services.OfficeConversion;

/// <summary>
/// 按环境检测结果选择对应的转换引擎：
/// 本机（微软）Office Word → NetOffice（NetOfficeWordEngine，进程名 WINWORD）；
/// 仅金山 WPS（未装 Office）→ WPS COM 自动化（WpsComEngine，进程名 wps）。
/// 不同进程名交给不同引擎强制终止，避免已装 Office 的环境下转换中途误杀 Office 自身。
/// </summary>
public sealed class OfficeEngineFactory
{
    private const string WordProcessName = "WINWORD";
    private const string WpsProcessName = "wps";

    private readonly ILogger _logger;
    private readonly object _sync = new();

    public OfficeEngineFactory(ILogger<OfficeEngineFactory> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// 只读判定当前环境，不创建引擎（不触发任何 COM/进程启动）。</summary>
    internal OfficeEngineKind Detect() => OfficeEnvironmentDetector.Detect(_logger);

    /// <summary>
    /// 按当前环境创建引擎实例；由调用方负责在转换完成后显式/隐式释放。
    /// 两种引擎均已在 STA 线程上运行，天然线程安全。
    /// </summary>
    internal IOfficeConversionEngine Create()
    {
        lock (_sync)
        {
            // Detection runs anew on each Create call, so nothing is cached; for WPS the ProgID is
            // looked up again, and a null result throws instead of returning an engine.
            return Detect() switch
            {
                OfficeEngineKind.Word =>
                    new NetOfficeWordEngine(WordProcessName, _logger),
                OfficeEngineKind.Wps =>
                    new WpsComEngine(
                        OfficeEnvironmentDetector.GetWpsProgId(_logger)
                            ?? throw new InvalidOperationException("检测到 WPS 但无法确定其 ProgID"),
                        WpsProcessName, _logger),
                _ => throw new InvalidOperationException("未检测到 Office Word 或金山 WPS，无法执行文档转换。")
            };
        }
    }
}
