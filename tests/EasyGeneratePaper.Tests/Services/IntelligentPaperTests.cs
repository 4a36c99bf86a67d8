/*
 * Tests intelligent paper generation against a bank filled through the parameter, test-point tree
 * and audit services. SeedAsync makes two question types, one origin and a root point with four
 * children, then audits ten choice and eight blank questions. One test asks for per-type quotas
 * over two points and checks quotas, distinct ids, coverage, average difficulty and that the same
 * seed gives the same paper. The other expects InvalidOperationException for a pool smaller than
 * the quota and for an empty pool.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Repositories;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Tests.Services;

public sealed class IntelligentPaperTests : IDisposable
{
    private readonly ServicesHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Two types, two selected points and one other point. Pending rows stand in for an import
    /// (its HTML step needs Office); the audit puts them into the bank.
    /// </summary>
    private async Task<(long Choice, long Blank, long Origin, long[] Points, long Empty, HashSet<long> OnOther)> SeedAsync()
    {
        var parameters = _host.Get<IQuestionParameterService>();
        var choice = (await parameters.AddTypeAsync("选择题")).Id;
        var blank = (await parameters.AddTypeAsync("填空题")).Id;
        var origin = (await parameters.AddOriginAsync("期末卷")).Id;
        var tree = _host.Get<ITestPointTreeService>();
        var root = (await tree.AddAsync(null, "函数")).Id;
        var points = new List<long>();
        foreach (var name in new[] { "一次函数", "二次函数", "几何", "概率" })
            points.Add((await tree.AddAsync(root, name)).Id);

        var onOther = new HashSet<long>();
        var id = 0L;
        // Each type gets count + 2 questions, and id keeps counting across types: choice uses ids
        // 1–10 (9 and 10 on 几何) and blank uses ids 11–18 (17 and 18 on 几何).
        foreach (var (type, count) in new[] { (choice, 8), (blank, 6) })
        {
            // For i below count, i % 2 alternates 一次函数 and 二次函数, so choice puts four questions on
            // each and blank puts three on each.
            for (var i = 0; i < count + 2; i++)
            {
                id++;
                // The last two of each type sit on 几何 alone, which is not selected.
                var point = i >= count ? points[2] : points[i % 2];
                if (i >= count) onOther.Add(id);
                await _host.Get<IRepository<TestQuestionDuplicateCheck>>().InsertAsync(
                    new TestQuestionDuplicateCheck { TestQuestionId = id, TestQuestionContent = $"第{id}题" });
                // Difficulty is 1 + i % 8: choice i = 0..9 gives 1..8, 1, 2, and blank i = 0..7
                // gives 1..8. On the selected points that leaves choice 1..8 and blank 1..6.
                await _host.Get<IQuestionAuditService>().AuditAsync(new AuditSubmissionDto
                {
                    TestQuestionId = id,
                    TestQuestionTypeId = type,
                    TestQuestionOrginId = origin,
                    DifficultyValue = 1 + i % 8,
                    SelectedTestPointIds = [point]
                });
            }
        }
        // Points holds only 一次函数 and 二次函数; Empty is 概率, which no question uses.
        return (choice, blank, origin, [points[0], points[1]], points[3], onOther);
    }

    [Fact]
    public async Task Generate_PicksQuotaOfDistinctQuestionsFromSelectedPoints_NearTarget_SameSeedSamePaper()
    {
        var seed = await SeedAsync();
        // Difficulty 4, target fitness 100 and Seed 42 are fixed, so both calls below get the same
        // input.
        var request = new IntelligentPaperRequest
        {
            TestPointIds = [.. seed.Points],
            QuestionCountByType = new() { [seed.Choice] = 3, [seed.Blank] = 2 },
            TestQuestionOrginIds = [seed.Origin],
            DifficultyValue = 4,
            TargetFitness = 100,
            Seed = 42
        };
        var service = _host.Get<IIntelligentPaperService>();

        var first = await service.GenerateAsync(request);
        var second = await service.GenerateAsync(request);

        var ids = first.Questions.Select(q => q.TestQuestionId).ToList();
        Assert.Equal(5, ids.Distinct().Count());
        Assert.Equal(3, first.Questions.Count(q => q.TestQuestionTypeId == seed.Choice));
        Assert.Equal(2, first.Questions.Count(q => q.TestQuestionTypeId == seed.Blank));
        Assert.DoesNotContain(ids, seed.OnOther.Contains);
        Assert.Equal(1, first.PointCoverage);
        // Within 0.5 of the requested 4 over five questions means the difficulties must sum to
        // between 17.5 and 22.5, that is 18 to 22.
        Assert.InRange(first.AverageDifficulty, 3.5, 4.5);
        // The average is compared to six decimal places against the one recomputed from the
        // returned questions.
        Assert.Equal(first.Questions.Average(q => q.DifficultyValue), first.AverageDifficulty, 6);
        // Same ids in the same order show that a fixed Seed gives the same paper each time.
        Assert.Equal(ids, second.Questions.Select(q => q.TestQuestionId));
    }

    [Fact]
    public async Task Generate_PoolSmallerThanQuotaOrEmpty_Throws()
    {
        var seed = await SeedAsync();
        var service = _host.Get<IIntelligentPaperService>();
        // Only points and one choice quota are set, so origin, difficulty and seed keep their
        // defaults.
        IntelligentPaperRequest Request(long point, int count) => new()
        {
            TestPointIds = [point],
            QuestionCountByType = new() { [seed.Choice] = count }
        };

        // 一次函数 holds four choice questions; 概率 holds none, so the pool comes back empty.
        var shortPool = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerateAsync(Request(seed.Points[0], 5)));
        // Five were asked for, but 一次函数 holds only choice questions i = 0, 2, 4, 6, and the
        // message quotes that count of 4.
        Assert.Contains("仅 4 道", shortPool.Message);
        var emptyPool = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerateAsync(Request(seed.Empty, 1)));
        Assert.Contains("没有符合条件的题目", emptyPool.Message);
    }
}
