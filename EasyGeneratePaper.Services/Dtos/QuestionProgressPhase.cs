namespace EasyGeneratePaper.Services.Dtos;

/// <summary>
/// 题库导入进度阶段（供前端图标/检查框展示）。
/// </summary>
public enum QuestionProgressPhase
{
    /// <summary>正在读取/导入题目。</summary>
    Importing = 0,

    /// <summary>正在检查重复题。</summary>
    DuplicateChecking = 1,

    /// <summary>正在转换为可编辑题目。</summary>
    ConvertingToHtml = 2,
}
