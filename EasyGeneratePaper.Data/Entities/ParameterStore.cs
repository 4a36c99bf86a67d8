/*
 * Maps a named parameter value and its creation time to the ParameterStore table.
 */
using EasyGeneratePaper.Data.Ids;
using SqlSugar;

namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 参数存储
/// </summary>
[SugarTable("ParameterStore")]
public class ParameterStore
{
    [SnowflakeId]
    [SugarColumn(IsPrimaryKey = true)]
    public long Id { get; set; }

    public string? ParameterName { get; set; }
    /// <summary>
    /// The property is declared non-null but starts as null, so set it before inserting.
    /// </summary>
    public string ParameterValue { get; set; } = null!;
    public DateTime CreateDatetime { get; set; }
}
