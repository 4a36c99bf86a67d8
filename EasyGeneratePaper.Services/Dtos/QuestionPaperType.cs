namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 答案在试卷中的位置
/// </summary>
public enum QuestionPaperType
{
    /// <summary>
    /// 每道题后
    /// </summary>
    AnswerAfterEachQuestion = 1,

    /// <summary>
    /// 统一答案
    /// </summary>
    AnswersAtEnd = 2,
}
