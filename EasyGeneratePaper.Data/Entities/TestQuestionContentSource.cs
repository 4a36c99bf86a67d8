/*
 * Maps a question's full body text, together with the same type, origin, difficulty, use-count and
 * time fields as the audited table, plus an optional question number.
 */
using EasyGeneratePaper.Data.Ids;
using SqlSugar;

namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 试题正文源表，对应表 TestQuestionContentSource
/// </summary>
[SugarTable("TestQuestionContentSource")]
public class TestQuestionContentSource
{
    [SugarColumn(IsPrimaryKey = true)]
    [SnowflakeId]
    public long Id { get; set; }                  // 雪花ID

    /// <summary>
    /// The comma list names large-text column types for different databases, so long question
    /// bodies are not limited to a short varchar.
    /// </summary>
    [SugarColumn(ColumnDataType = "varcharmax,longtext,text,clob")]
    public string TestQuestionContent { get; set; } = null!; // 试题正文

    public long TestQuestionId { get; set; }          // 试题ID
    public long TestQuestionType { get; set; }        // 题干类型
    public long TestQuestionOrgin { get; set; }       // 来源
    public double DifficultyValue { get; set; }       // 难度预估值
    public int UseTimes { get; set; }                 // 使用次数
    public DateTime CreateTime { get; set; }          // 创建时间

    /// <summary>
    /// 试题编号
    /// </summary>
    [SugarColumn(Length = 14, IsNullable = true)]
    public string? QuestionNo { get; set; }
}
