/*
 * Maps a question type with its sort position, its enabled flag and the number of lines of spacing
 * placed between its question stems.
 */
using EasyGeneratePaper.Data.Ids;
using SqlSugar;

namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 试题题型实体类
/// </summary>
[SugarTable("TestQuestionType")]
public class TestQuestionType : ISortableEntity, IEnableableEntity
{
    [SnowflakeId]
    [SugarColumn(IsPrimaryKey = true)]
    public long Id { get; set; }

    [SugarColumn(Length = 100)]
    public string? QuestionType { get; set; }

    public int SortOrder { get; set; }

    /// <summary>
    /// 题干间距（行数）
    /// </summary>
    public int QuestionSpacingLines { get; set; } = 1;

    /// <summary>
    /// New instances start enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}
