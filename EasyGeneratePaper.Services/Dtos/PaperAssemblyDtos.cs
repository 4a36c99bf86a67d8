namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 试题组卷项。
/// </summary>
public sealed class PaperQuestionItem
{
    public long TestQuestionId { get; set; }
    public long TestQuestionTypeId { get; set; }
    public string QuestionTypeName { get; set; } = string.Empty;
    public int TypeSortOrder { get; set; }
    /// <summary>
    /// Each question is followed by one spacing line unless this is set otherwise.
    /// </summary>
    public int QuestionSpacingLines { get; set; } = 1;
    public double DifficultyValue { get; set; }
    /// <summary>
    /// GlobalNumber is the numbering across the whole paper, separate from TypeSortOrder.
    /// </summary>
    public int GlobalNumber { get; set; }
}

/// <summary>
/// 试卷组装请求。
/// </summary>
public sealed class PaperAssemblyRequest
{
    public string PaperName { get; set; } = string.Empty;
    public IReadOnlyList<PaperQuestionItem> Items { get; set; } = [];
    public string OutputDirectory { get; set; } = string.Empty;
}

/// <summary>
/// 题目元数据（批注和答案用）。
/// </summary>
public sealed class QuestionMetadataDto
{
    public long TestQuestionId { get; set; }
    public string? QuestionNo { get; set; }
    public double DifficultyValue { get; set; }
    public int UseTimes { get; set; }
    public string TestPointText { get; set; } = string.Empty;
}

/// <summary>
/// 试卷组装结果。
/// </summary>
public sealed class PaperAssemblyResult
{
    /// <summary>
    /// 试卷 docx 文件路径。
    /// </summary>
    public string PaperDocxPath { get; set; } = string.Empty;

    /// <summary>
    /// 答案 docx 文件路径。
    /// </summary>
    public string AnswerDocxPath { get; set; } = string.Empty;

    /// <summary>
    /// 批注 docx 文件路径。
    /// </summary>
    public string CommentDocxPath { get; set; } = string.Empty;
}

/// <summary>
/// 导出完成请求。
/// </summary>
public sealed class PaperExportFinalizeRequest
{
    /// <summary>
    /// 试卷名称。
    /// </summary>
    public string PaperName { get; set; } = string.Empty;

    /// <summary>
    /// 组卷方式，如"手动组卷"。
    /// </summary>
    public string GeneratePaperWay { get; set; } = "手动组卷";

    /// <summary>
    /// 题目难度平均值。
    /// </summary>
    public double DifficultyValue { get; set; }

    /// <summary>
    /// 组卷题目的 ID 列表。
    /// </summary>
    public IReadOnlyList<long> TestQuestionIds { get; set; } = [];

    /// <summary>
    /// 试卷 docx 路径。
    /// </summary>
    public string PaperDocxPath { get; set; } = string.Empty;

    /// <summary>
    /// 答案 docx 路径。
    /// </summary>
    public string AnswerDocxPath { get; set; } = string.Empty;

    /// <summary>
    /// 批注 docx 路径。
    /// </summary>
    public string CommentDocxPath { get; set; } = string.Empty;

    /// <summary>
    /// 本地备份根目录。
    /// </summary>
    public string? BackupRootDirectory { get; set; }
}

/// <summary>
/// 历史试卷导出记录中的单题关键字段，用于全部移回试题篮。
/// </summary>
public sealed class PaperExportHistoryItemDto
{
    /// <summary>
    /// TestQuestionType and TestQuestionOrgin are id values, matching the Id fields of the search
    /// DTOs.
    /// </summary>
    public long TestQuestionId { get; set; }
    public long TestQuestionType { get; set; }
    public double DifficultyValue { get; set; }
    public int UseTimes { get; set; }
    public long TestQuestionOrgin { get; set; }
    public List<long> TestPointIdList { get; set; } = [];
}

/// <summary>
/// 试卷历史列表分页查询请求参数（关键字检索）。
/// </summary>
public sealed class PaperHistorySearchRequest
{
    /// <summary>
    /// 页码，从 1 开始。
    /// </summary>
    public int PageIndex { get; set; } = 1;

    /// <summary>
    /// 每页记录数。
    /// </summary>
    public int PageSize { get; set; } = 10;

    /// <summary>
    /// 检索关键字。
    /// </summary>
    public string? Keyword { get; set; }

    /// <summary>
    /// 组卷方式过滤。
    /// </summary>
    public string? GeneratePaperWay { get; set; }
}

/// <summary>
/// 试卷历史列表分页查询结果载体。
/// </summary>
public sealed class PaperHistorySearchResult
{
    /// <summary>
    /// 符合条件的总记录数。
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// 当前页展示的历史试卷列表。
    /// </summary>
    public List<PaperHistoryListItemDto> Items { get; set; } = new();
}
