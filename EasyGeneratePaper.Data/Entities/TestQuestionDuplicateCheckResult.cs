/*
 * Maps one comparison between a checked question and a stored question, with their similarity
 * value. Id gets a snowflake value when it is inserted as 0.
 */
using EasyGeneratePaper.Data.Ids;
using SqlSugar;

namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 试题查重结果表
/// </summary>
[SugarTable("TestQuestionDuplicateCheckResult")]
public class TestQuestionDuplicateCheckResult
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = false)]
    [SnowflakeId]
    public long Id { get; set; }

    public long DuplicateCheckTestQuestionId { get; set; }
    public long DatabaseTestQuestionId { get; set; }
    public double SimilaryValue { get; set; }
}
