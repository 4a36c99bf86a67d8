namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 可启用/禁用实体接口
/// </summary>
public interface IEnableableEntity
{
    /// <summary>
    /// 主键ID
    /// </summary>
    long Id { get; set; }

    /// <summary>
    /// 是否启用
    /// </summary>
    bool IsEnabled { get; set; }
}
