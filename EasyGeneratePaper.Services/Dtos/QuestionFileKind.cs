using EasyGeneratePaper.Services.Common;

namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 上传文件类型
/// </summary>
public enum QuestionFileKind
{
    /// <summary>
    /// 只上传题目
    /// </summary>
    Question = 0,

    /// <summary>
    /// 既有题目又有答案
    /// </summary>
    Answer = 1
}
