namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 题库总题数统计服务接口。
/// </summary>
public interface IQuestionCountService
{
    /// <summary>
    /// 统计当前题库已有题目总数。
    /// </summary>
    Task<int> GetTotalQuestionCountAsync(CancellationToken ct = default);
}
