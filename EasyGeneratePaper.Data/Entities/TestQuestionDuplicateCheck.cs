/*
 * Maps a question submitted for duplicate checking, keyed by its question id. It holds the
 * question text and boolean flags for the conversion and check steps.
 */
using SqlSugar;

namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 试题查重表
/// </summary>
[SugarTable("TestQuestionDuplicateCheck")]
public class TestQuestionDuplicateCheck
{
    /// <summary>
    /// The caller supplies this key, and it is not generated, so there is one row per question id.
    /// </summary>
    [SugarColumn(IsPrimaryKey = true, IsIdentity = false)]
    public long TestQuestionId { get; set; }

    public DateTime InputDateTime { get; set; }

    [SugarColumn(ColumnDataType = "varcharmax,longtext,text,clob")]
    public string? TestQuestionContent { get; set; }

    public bool IsToXPS { get; set; }
    public bool IsToPdf { get; set; }
    public bool IsToHtml { get; set; }
    public bool IsDuplicateCheck { get; set; }
    public bool IsDuplicateTestQuestion { get; set; }
}
