namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 手抄题使用频率策略
/// </summary>
public enum UseFrequencyMode
{
    /// <summary>
    /// 忽略频率
    /// </summary>
    Ignore = 0,

    /// <summary>
    /// 优先使用高频
    /// </summary>
    High = 1,

    /// <summary>
    /// 优先使用低频
    /// </summary>
    Low = 2,

    /// <summary>
    /// 排斥从未使用
    /// </summary>
    Never = 3
}
