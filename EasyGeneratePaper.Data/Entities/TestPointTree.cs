/*
 * Maps one node of the test-point tree. Each row holds its own Id, a ParentId, display text, a
 * question count and ordering and other numeric fields.
 */
using EasyGeneratePaper.Data.Ids;
using SqlSugar;

namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 试题点树形结构，对应表 TestPointTree
/// </summary>
[SugarTable("TestPointTree")]
public class TestPointTree
{
    [SnowflakeId]
    [SugarColumn(IsPrimaryKey = true)]
    public long Id { get; set; }

    /// <summary>
    /// ParentId is non-nullable, so every node stores some value here.
    /// </summary>
    public long ParentId { get; set; }

    [SugarColumn(Length = 400)]
    public string NodeText { get; set; } = null!;

    public long TestQuestionCount { get; set; }
    public int Flag { get; set; }
    public int Grade { get; set; }
    public long TempMax { get; set; }
    public long TempMin { get; set; }
    public int SortOrder { get; set; }
}
