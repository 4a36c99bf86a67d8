namespace EasyGeneratePaper.Data.Ids;

/// <summary>
/// 分布式主键 ID 生成器。
/// </summary>
public interface ISnowflakeIdGenerator
{
    /// <summary>
    /// 生成下一个全局唯一 ID（雪花 <see cref="long"/>，正数）。
    /// </summary>
    long NextId();
}
