namespace EasyGeneratePaper.Common;

/// <summary>
/// 后台系统参数（名称 + 值），如 AppSoftwareVersion、AppUpdateFileDownLoadUrl。
/// </summary>
public class SysParameterStore
{
    public string? ParameterName { get; set; }

    public string? ParameterValue { get; set; }
}
