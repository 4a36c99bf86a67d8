namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 题目纠错弹窗搜索方式（题目编号 / 题目内容）。
/// </summary>
public enum QuestionCorrectionSearchMode
{
    /// <summary>按题目编号（Id）搜索。</summary>
    QuestionNo = 0,

    /// <summary>按题目文本内容搜索。</summary>
    QuestionContent = 1,
}
