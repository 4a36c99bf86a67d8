/*
 * Tests duplicate checking of pending questions against the bank. One bank question (id 100) is
 * stored, and two pending rows share its opening: row 1 differs by one character (与 against 和),
 * while row 2 goes on to a different problem. CheckDuplicatesAsync must count both, flag only row
 * 1 on its own row, and write one result linking 1 to 100.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;

namespace EasyGeneratePaper.Tests.Services;

public sealed class QuestionDuplicateCheckTests : IDisposable
{
    private readonly ServicesHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task CheckDuplicates_FlagsNearCopy_NotDifferentQuestion()
    {
        // The bank side of the comparison is read from TestQuestionContentSource, not from the
        // duplicate-check table.
        await _host.Get<IRepository<TestQuestionContentSource>>().InsertAsync(new TestQuestionContentSource
        {
            TestQuestionId = 100,
            TestQuestionContent = "已知函数f(x)=x²+2x+1，求函数f(x)在区间0到2上的最大值与最小值。"
        });
        var checks = _host.Get<IRepository<TestQuestionDuplicateCheck>>();
        // Both start with the bank question's key segment, so both are compared by similarity.
        await checks.InsertRangeAsync(
        [
            new() { TestQuestionId = 1, TestQuestionContent = "已知函数f(x)=x²+2x+1，求函数f(x)在区间0到2上的最大值和最小值。" },
            new() { TestQuestionId = 2, TestQuestionContent = "已知函数f(x)=x²+2x+1，某班有四十名学生参加数学竞赛，平均成绩为八十分，求及格人数。" }
        ]);

        var summary = await _host.Get<IQuestionDuplicateCheckService>().CheckDuplicatesAsync();

        Assert.Equal(2, summary.TotalCount);
        Assert.Equal(1, summary.DuplicateCount);
        Assert.True((await checks.GetByIdAsync(1L))!.IsDuplicateTestQuestion);
        Assert.False((await checks.GetByIdAsync(2L))!.IsDuplicateTestQuestion);
        // Assert.Single also proves that no result row was written for question 2.
        var match = Assert.Single(await _host.Get<IRepository<TestQuestionDuplicateCheckResult>>().GetListAsync());
        Assert.Equal((1L, 100L), (match.DuplicateCheckTestQuestionId, match.DatabaseTestQuestionId));
    }
}
