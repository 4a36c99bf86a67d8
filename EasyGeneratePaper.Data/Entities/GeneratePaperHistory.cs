/*
 * Maps one paper-generation record (name, difficulty, time, large-text paper data and generation
 * way) to a table row.
 */
using SqlSugar;

namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 组卷历史记录
/// </summary>
[SugarTable("GeneratePaperHistory")]
public class GeneratePaperHistory
{
    /// <summary>
    /// This is an identity key, so the database fills Id on insert. The repository never assigns it
    /// because the property has no [SnowflakeId].
    /// </summary>
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnDataType = "INTEGER")]
    public long Id { get; set; }

    public string? PaperName { get; set; }
    public double DifficultyValue { get; set; }
    public DateTime CreateTime { get; set; }
    [SugarColumn(ColumnDataType = "varcharmax,longtext,text,clob")]
    public string? PaperData { get; set; }

    [SugarColumn(Length = 20)]
    public string? GeneratePaperWay { get; set; }
}
