namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 自动加标识操作结果。
/// </summary>
public sealed class AutoAddIdentifierResult
{
    /// <summary>
    /// 操作是否成功。
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 输出文件路径（成功时有值）。
    /// </summary>
    public string OutputFilePath { get; set; } = string.Empty;

    /// <summary>
    /// 错误信息（失败时有值）。
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// 成功添加的问题标识数量。
    /// </summary>
    public int QuestionMarkerCount { get; set; }

    /// <summary>
    /// 成功添加的答案标识数量。
    /// </summary>
    public int AnswerMarkerCount { get; set; }
}
