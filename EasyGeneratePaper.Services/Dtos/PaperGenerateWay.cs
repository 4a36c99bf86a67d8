namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 与 <see cref="EasyGeneratePaper.Data.PaperInfo.GenerateWay"/> 存储值一致（数据库仍为中文字面量）。
/// </summary>
public static class PaperGenerateWay
{
    /// <summary>手动组卷</summary>
    public const string Manual = "手动组卷";

    /// <summary>智能组卷</summary>
    public const string Intelligent = "智能组卷";
}
