namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 知识点导入结果
/// </summary>
public class KnowledgePointImportResultDto
{
    /// <summary>文件/文本总行数（不含表头）</summary>
    public int TotalRows { get; set; }

    /// <summary>成功入库的新知识点数</summary>
    public int InsertedCount { get; set; }

    /// <summary>文件内重复的路径数</summary>
    public int DuplicateInFileCount { get; set; }

    /// <summary>解析出的层级数</summary>
    public int DetectedLevelCount { get; set; }

    /// <summary>失败项说明</summary>
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// 文件中一行的统一规范化路径
/// </summary>
public class KnowledgePointImportPathDto
{
    /// <summary>文件中的行号</summary>
    public int RowNumber { get; set; }

    /// <summary>层级序列（顶层在前）</summary>
    public List<string> Levels { get; set; } = new();
}
