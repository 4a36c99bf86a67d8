namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// These are counters for the home page. TodayPaperCount is a subset of PaperCount.
/// </summary>
public sealed class HomePageStatisticsDto
{
    /// <summary>
    /// 题目数量。
    /// </summary>
    public int QuestionCount { get; set; }

    /// <summary>
    /// 试卷数量。
    /// </summary>
    public int PaperCount { get; set; }

    /// <summary>
    /// 知识点数量。
    /// </summary>
    public int KnowledgePointCount { get; set; }

    /// <summary>
    /// 今日已生成的试卷数量。
    /// </summary>
    public int TodayPaperCount { get; set; }
}
