/*
 * Chooses the requested number of questions for each question type by evolving a population of
 * selections, and returns the fittest one. EvolveAsync only checks its arguments and runs Evolve
 * on the thread pool. Evolve validates and sorts the candidates and scores a random first
 * population. It then repeats elitism, tournament selection, per-type crossover and mutation until
 * the target fitness or the generation limit is reached. The local functions share types, pool,
 * request and one seeded Random.
 */
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 智能组卷遗传算法引擎：每个个体按题型各选取需求数量的不重复题目，
/// 适应度（0-100）综合考点覆盖率与平均难度匹配度，达到目标适应度或最大代数时停止。
/// </summary>
public sealed class GeneticAlgorithmEngine : IGeneticAlgorithmEngine
{
    private const double CoverageWeight = 0.5;   // 考点覆盖权重
    private const double DifficultyWeight = 0.5; // 难度匹配权重
    /// <summary>
    /// Difficulty match falls linearly to 0 over this span: an average of 5 against a target of 7
    /// gives 1 - 2/8 = 0.75.
    /// </summary>
    private const double DifficultyRange = 8.0;  // 难度跨度（1-9级）
    private const double CrossoverRate = 0.8;    // 交叉概率
    private const double MutationRate = 0.1;     // 单题变异概率
    private const int TournamentSize = 3;        // 锦标赛选择规模
    private const int EliteCount = 2;            // 每代直接保留的最优个体数

    /// <summary>
    /// 染色体：Genes[k] 为第 k 个题型所选题目在候选数组中的下标（互不重复）。
    /// </summary>
    private sealed record Chromosome(int[][] Genes, double Fitness, double Coverage, double Match, double AverageDifficulty);

    /// <inheritdoc />
    public Task<IntelligentPaperIndividual> EvolveAsync(
        IntelligentPaperCandidatePool pool,
        IntelligentPaperRequest request,
        IProgress<GeneticAlgorithmProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(request);

        // 进化为纯计算，放到线程池执行，避免阻塞界面线程
        return Task.Run(() => Evolve(pool, request, progress, ct), ct);
    }

    private static IntelligentPaperIndividual Evolve(
        IntelligentPaperCandidatePool pool,
        IntelligentPaperRequest request,
        IProgress<GeneticAlgorithmProgress>? progress,
        CancellationToken ct)
    {
        // 1. 按题型整理候选题：题型与题目均按 Id 排序，同一种子总能得到同一份试卷
        var types = new List<(long TypeId, int Count, IntelligentCandidateQuestion[] Candidates)>();
        // Types with a count of zero or less are dropped; sorting by type Id fixes which gene row
        // k belongs to each type.
        foreach (var (typeId, count) in request.QuestionCountByType.Where(kvp => kvp.Value > 0).OrderBy(kvp => kvp.Key))
        {
            var candidates = pool.CandidatesByType.GetValueOrDefault(typeId)?
                .OrderBy(q => q.TestQuestionId).ToArray() ?? [];
            // 题池为空或某题型候选不足：约束无解，由上层提示用户调整条件
            if (candidates.Length < count)
            {
                throw new InvalidOperationException(pool.CandidatesByType.Count == 0
                    ? "所选考点下没有符合条件的题目，请调整考点、题目来源或使用频率后再试。"
                    : $"符合条件的题目不足：有题型需要 {count} 道，候选题仅 {candidates.Length} 道，请减少题量或放宽筛选条件。");
            }
            types.Add((typeId, count, candidates));
        }

        var selected = pool.SelectedPointIds;
        var rng = new Random(request.Seed ?? Random.Shared.Next());
        // A requested size of 1 becomes 3, so each generation breeds at least one child beside the
        // two elites.
        var populationSize = Math.Max(EliteCount + 1, request.PopulationSize);
        var maxGenerations = Math.Max(1, request.MaxGenerations);

        // 2. 初始种群：每个题型随机抽取不重复题目
        var population = Enumerable.Range(0, populationSize)
            .Select(_ => Evaluate(types.Select(t => Sample(Enumerable.Range(0, t.Candidates.Length).ToArray(), t.Count)).ToArray()))
            .ToList();
        var best = population.MaxBy(c => c.Fitness)!;
        var generation = 0;

        // 3. 逐代进化：精英保留 + 锦标赛选择 + 交叉 + 变异
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new GeneticAlgorithmProgress
            {
                Generation = generation,
                MaxGenerations = maxGenerations,
                BestFitness = best.Fitness
            });
            // generation counts scored populations, including the first: with a limit of 50, the
            // loop breeds 49 times and returns Generations = 50.
            generation++;
            if (best.Fitness >= request.TargetFitness || generation >= maxGenerations)
            {
                break;
            }

            // Elites are carried over as the same objects; breeding never writes into a parent's
            // gene arrays, because every child gets new arrays.
            var next = population.OrderByDescending(c => c.Fitness).Take(EliteCount).ToList();
            while (next.Count < populationSize)
            {
                var parentA = Tournament(population).Genes;
                var parentB = Tournament(population).Genes;
                // Crossover pools both parents' picks for each type and samples Count questions
                // from the union, so the child has no repeats: [1,4] and [4,7] pool to [1,4,7].
                // Otherwise parent A is cloned, because Mutate changes the child in place.
                var child = rng.NextDouble() < CrossoverRate
                    ? types.Select((t, k) => Sample(parentA[k].Union(parentB[k]).ToArray(), t.Count)).ToArray()
                    : parentA.Select(g => (int[])g.Clone()).ToArray();
                Mutate(child);
                next.Add(Evaluate(child));
            }
            population = next;
            best = population.MaxBy(c => c.Fitness)!;
        }

        // 4. 输出最优个体
        return new IntelligentPaperIndividual
        {
            QuestionIdsByType = types
                .Select((t, k) => (t.TypeId, Ids: best.Genes[k].Select(i => t.Candidates[i].TestQuestionId).ToList()))
                .ToDictionary(x => x.TypeId, x => x.Ids),
            Fitness = best.Fitness,
            AverageDifficulty = best.AverageDifficulty,
            PointCoverage = best.Coverage,
            DifficultyMatch = best.Match,
            Generations = generation
        };

        // 适应度 = 100 ×（覆盖权重 × 考点覆盖率 + 难度权重 × 难度匹配度）
        Chromosome Evaluate(int[][] genes)
        {
            // Points go into a set, so a point shared by several questions counts once; questions
            // absent from PointsByQuestion add nothing.
            var covered = new HashSet<long>();
            var questions = genes.SelectMany((g, k) => g.Select(i => types[k].Candidates[i])).ToList();
            foreach (var q in questions)
            {
                if (pool.PointsByQuestion.TryGetValue(q.TestQuestionId, out var points))
                {
                    covered.UnionWith(points);
                }
            }
            // Only covered points that were selected count: 3 of 4 gives 0.75, and with a match of
            // 0.75 the fitness is 100 × (0.5 × 0.75 + 0.5 × 0.75) = 75.
            var coverage = (double)covered.Count(selected.Contains) / selected.Count;
            var average = questions.Average(q => q.DifficultyValue);
            var match = Math.Max(0, 1 - Math.Abs(average - request.DifficultyValue) / DifficultyRange);
            return new Chromosome(genes, 100 * (CoverageWeight * coverage + DifficultyWeight * match), coverage, match, average);
        }

        // 部分洗牌：从 items 中随机取 count 个不重复元素
        int[] Sample(int[] items, int count)
        {
            // This is a partial Fisher–Yates shuffle: slot i swaps with a random index from i
            // onward, so the first count slots are a draw without repeats. items is reordered in
            // place, and callers pass fresh arrays.
            for (var i = 0; i < count; i++)
            {
                var j = rng.Next(i, items.Length);
                (items[i], items[j]) = (items[j], items[i]);
            }
            return items[..count];
        }

        // 锦标赛选择：随机抽取若干个体，取适应度最高者
        Chromosome Tournament(List<Chromosome> candidates)
        {
            var winner = candidates[rng.Next(candidates.Count)];
            for (var i = 1; i < TournamentSize; i++)
            {
                var rival = candidates[rng.Next(candidates.Count)];
                if (rival.Fitness > winner.Fitness) winner = rival;
            }
            return winner;
        }

        // 变异：按概率把某题换成同题型中尚未入选的题目，保持不重复
        void Mutate(int[][] genes)
        {
            for (var k = 0; k < genes.Length; k++)
            {
                var total = types[k].Candidates.Length;
                // When every candidate is already chosen there is no unused index, and the retry
                // loop below would never end.
                if (total == genes[k].Length) continue; // 候选题已全部入选，无可替换
                var used = genes[k].ToHashSet();
                for (var i = 0; i < genes[k].Length; i++)
                {
                    if (rng.NextDouble() >= MutationRate) continue;
                    int pick;
                    // Retries until it finds an index outside this type's selection; used is
                    // updated so that later swaps in the same pass avoid it too.
                    do pick = rng.Next(total); while (used.Contains(pick));
                    used.Remove(genes[k][i]);
                    used.Add(pick);
                    genes[k][i] = pick;
                }
            }
        }
    }
}
