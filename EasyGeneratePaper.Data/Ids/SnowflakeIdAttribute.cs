namespace EasyGeneratePaper.Data.Ids;

/// <summary>
/// 标记实体主键属性由雪花算法自动生成
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
public sealed class SnowflakeIdAttribute : Attribute
{
}
