/*
 * Maps an audited question row that links a question id to its test point, origin and type ids,
 * with difficulty, use count and creation time.
 */
using EasyGeneratePaper.Data.Ids;
using SqlSugar;

namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 试题已审核表，对应表 TestQuestionAudited
/// </summary>
[SugarTable("TestQuestionAudited")]
public class TestQuestionAudited
{
    /// <summary>
    /// The generic repository fills an Id left at 0 on insert. QuestionRepository has no generator,
    /// so inserts through it keep the Id the caller set.
    /// </summary>
    [SugarColumn(IsPrimaryKey = true)]
    [SnowflakeId]
    public long Id { get; set; }                  // 雪花ID

    public long TestQuestionId { get; set; }          // 试题ID
    public long TestPointId { get; set; }             // 题干所属试题点
    public long TestQuestionOrgin { get; set; }       // 试题来源
    public double DifficultyValue { get; set; }       // 难度预估值
    public int UseTimes { get; set; }                 // 使用次数
    public long TestQuestionType { get; set; }        // 题干类型
    public DateTime CreateTime { get; set; }          // 创建时间
}
