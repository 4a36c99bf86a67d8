namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 可排序实体接口
/// </summary>
public interface ISortableEntity
{
    /// <summary>
    /// 主键ID
    /// </summary>
    long Id { get; set; }

    /// <summary>
    /// 排序顺序
    /// </summary>
    int SortOrder { get; set; }
}
