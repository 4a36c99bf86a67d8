namespace EasyGeneratePaper.Services.Implementations;

/// <summary>按题目 ID 关联的一对题目/答案文件路径。</summary>
public sealed record QuestionFilePair(
    long TestQuestionId,
    string QuestionPath,
    string AnswerPath);
