using SqlSugar;

namespace EasyGeneratePaper.Data.Ids;

/// <summary>
/// 雪花ID生成器（底层使用 SqlSugar 的 SnowFlakeSingle，进程内唯一）
/// </summary>
public sealed class SnowflakeIdGenerator : ISnowflakeIdGenerator
{
    /// <summary>
    /// Shares a process-wide instance, so every repository draws from one sequence.
    /// </summary>
    public long NextId() => SnowFlakeSingle.Instance.NextId();
}
