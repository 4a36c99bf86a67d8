/*
 * Maps a question origin entry that can be ordered by SortOrder and switched off through
 * IsEnabled.
 */
using EasyGeneratePaper.Data.Ids;
using SqlSugar;

namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 试题来源实体类
/// </summary>
[SugarTable("TestQuestionOrgin")]
public class TestQuestionOrgin : ISortableEntity, IEnableableEntity
{
    [SnowflakeId]
    [SugarColumn(IsPrimaryKey = true)]
    public long Id { get; set; }

    [SugarColumn(Length = 100)]
    public string? QuestionOrgin { get; set; }

    public int SortOrder { get; set; }

    /// <summary>
    /// New instances start enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}
