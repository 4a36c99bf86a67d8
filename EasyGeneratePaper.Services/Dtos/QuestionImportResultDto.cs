namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 题库导入前的文档分析结果。
/// </summary>
public sealed class QuestionImportAnalyzeResultDto
{
    /// <summary>文档是否可以导入（解析无错误）。</summary>
    public bool IsValid { get; set; }

    /// <summary>题目数量。</summary>
    public int QuestionCount { get; set; }

    /// <summary>答案数量。</summary>
    public int AnswerCount { get; set; }

    /// <summary>试卷类型；文档无效时为 null。</summary>
    public QuestionPaperType? PaperType { get; set; }

    /// <summary>解析错误信息。</summary>
    public List<string> Errors { get; set; } = [];
}

/// <summary>
/// 题库导入结果。
/// </summary>
public sealed class QuestionImportResultDto
{
    /// <summary>成功导入的题目数量。</summary>
    public int ImportedCount { get; set; }

    /// <summary>导入错误信息；非空即表示导入失败。</summary>
    public List<string> Errors { get; set; } = [];
}
