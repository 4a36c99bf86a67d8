namespace EasyGeneratePaper.Services.Dtos;

// ==========================================
// 使用频率常量阈值
// ==========================================

/// <summary>
/// 使用频率判定的限制值，与需求完全一致。
/// </summary>
public static class UseFrequencyThresholds
{
    /// <summary>高频：use_times需大于6。</summary>
    public const int HighMinExclusive = 6;

    /// <summary>低频：use_times需小于3。</summary>
    public const int LowMaxExclusive = 3;

    /// <summary>从不使用：use_times需等于0。</summary>
    public const int NeverValue = 0;

    /// <summary>
    /// 判定 useTimes 是否满足指定模式。
    /// </summary>
    public static bool IsMatch(UseFrequencyMode mode, int useTimes)
    {
        // High matches 7 or more uses and Low matches 0 to 2, so Never (exactly 0) is also Low.
        // Unknown modes match every question, as Ignore does.
        return mode switch
        {
            UseFrequencyMode.High => useTimes > HighMinExclusive,
            UseFrequencyMode.Low => useTimes < LowMaxExclusive,
            UseFrequencyMode.Never => useTimes == NeverValue,
            UseFrequencyMode.Ignore => true,
            _ => true
        };
    }
}

// ==========================================
// 候选池单题
// ==========================================

/// <summary>
/// 智能组卷候选池单题。
/// </summary>
public sealed class IntelligentCandidateQuestion
{
    /// <summary>
    /// 题目实体主键。
    /// </summary>
    public long TestQuestionId { get; set; }

    /// <summary>
    /// 题型ID，用于按题型分配配额。
    /// </summary>
    public long TestQuestionTypeId { get; set; }

    /// <summary>
    /// 试卷来源ID。
    /// </summary>
    public long TestQuestionOrginId { get; set; }

    /// <summary>
    /// 难度值（1-9级，0表示未定义）。
    /// </summary>
    public double DifficultyValue { get; set; }

    /// <summary>
    /// 使用次数，仅用于频率过滤（不参与适应度）。
    /// </summary>
    public int UseTimes { get; set; }
}

// ==========================================
// 候选池
// ==========================================

/// <summary>
/// 智能组卷候选池。
/// </summary>
public sealed class IntelligentPaperCandidatePool
{
    /// <summary>
    /// 按题型归类后的候选清单。
    /// </summary>
    public Dictionary<long, List<IntelligentCandidateQuestion>> CandidatesByType { get; set; } = new();

    /// <summary>
    /// 题目关联知识点映射（key: TestQuestionId，value: 知识点Id集合）。
    /// </summary>
    public Dictionary<long, HashSet<long>> PointsByQuestion { get; set; } = new();

    /// <summary>
    /// 用户选择的全部知识点Id（父子节点均展开）。
    /// </summary>
    public HashSet<long> SelectedPointIds { get; set; } = new();
}

// ==========================================
// GA 请求
// ==========================================

/// <summary>
/// 智能组卷请求参数。
/// </summary>
public sealed class IntelligentPaperRequest
{
    /// <summary>
    /// 用户选择的知识点Id集合。
    /// </summary>
    public List<long> TestPointIds { get; set; } = new();

    /// <summary>
    /// 每个题型的需求题量（key: TestQuestionTypeId，value: 需求题量）。
    /// </summary>
    public Dictionary<long, int> QuestionCountByType { get; set; } = new();

    /// <summary>
    /// 题目来源过滤 ID 列表，为空则不按来源过滤。
    /// </summary>
    public List<long> TestQuestionOrginIds { get; set; } = new();

    /// <summary>
    /// 目标难度值（1-9级，用户可调整）。
    /// </summary>
    public double DifficultyValue { get; set; } = 5.0;

    /// <summary>
    /// 使用频率过滤模式。
    /// </summary>
    public UseFrequencyMode UseFrequency { get; set; }

    /// <summary>
    /// 目标适应度（搜索终止条件，0-100）。
    /// </summary>
    public double TargetFitness { get; set; } = 70.0;

    /// <summary>
    /// 遗传算法种群大小（默认100）。
    /// </summary>
    public int PopulationSize { get; set; } = 100;

    /// <summary>
    /// 遗传算法最大进化代数（默认300）。
    /// </summary>
    public int MaxGenerations { get; set; } = 300;

    /// <summary>
    /// 可选随机种子；为空时引擎自动生成。用于测试复现。
    /// </summary>
    public int? Seed { get; set; }
}

// ==========================================
// GA 个体（染色体）
// ==========================================

/// <summary>
/// GA 个体：一份候选组卷方案。
/// </summary>
public sealed class IntelligentPaperIndividual
{
    /// <summary>
    /// 每个题型已选取的题目ID列表（按题型分组）。
    /// </summary>
    public Dictionary<long, List<long>> QuestionIdsByType { get; set; } = new();

    /// <summary>
    /// 适应度值（0-100）。
    /// </summary>
    public double Fitness { get; set; }

    /// <summary>
    /// 实际平均难度值。
    /// </summary>
    public double AverageDifficulty { get; set; }

    /// <summary>
    /// 知识点覆盖比例（0-1）。
    /// </summary>
    public double PointCoverage { get; set; }

    /// <summary>
    /// 难度匹配比例（0-1）。
    /// </summary>
    public double DifficultyMatch { get; set; }

    /// <summary>
    /// 扁平化题目ID列表（方便进度回调展示）。
    /// </summary>
    public List<long> AllQuestionIds
    {
        get
        {
            // Types are ordered by id, so the flattened list does not depend on dictionary
            // insertion order. A new list is built on every read.
            return QuestionIdsByType
                .OrderBy(kvp => kvp.Key)
                .SelectMany(kvp => kvp.Value)
                .ToList();
        }
    }

    /// <summary>
    /// 实际演化代数（达标提前停止时小于上限）。
    /// </summary>
    public int Generations { get; set; }
}

// ==========================================
// GA 进度事件
// ==========================================

/// <summary>
/// GA 进度事件（每代触发）。
/// </summary>
public sealed class GeneticAlgorithmProgress
{
    /// <summary>
    /// 当前代数（0起）。
    /// </summary>
    public int Generation { get; set; }

    /// <summary>
    /// 最大代数。
    /// </summary>
    public int MaxGenerations { get; set; }

    /// <summary>
    /// 当前最优适应度（0-100）。
    /// </summary>
    public double BestFitness { get; set; }

    /// <summary>
    /// 进度百分比（0-100）。
    /// </summary>
    public double Percent
    {
        get
        {
            // A non-positive MaxGenerations gives 0 rather than dividing by zero.
            if (MaxGenerations > 0)
            {
                // For example, generation 150 of 300 gives 50. Values past the maximum are clamped
                // to 100.
                return Math.Min(100, Generation * 100.0 / MaxGenerations);
            }
            return 0;
        }
    }
}

// ==========================================
// 智能组卷生成结果
// ==========================================

/// <summary>
/// 智能组卷生成结果。
/// </summary>
public sealed class IntelligentPaperGenerateResultDto
{
    /// <summary>
    /// 是否生成成功。
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// GA 最优个体适应度。
    /// </summary>
    public double Fitness { get; set; }

    /// <summary>
    /// 选出题目的平均难度值。
    /// </summary>
    public double AverageDifficulty { get; set; }

    /// <summary>
    /// 知识点覆盖比例（0-1）。
    /// </summary>
    public double PointCoverage { get; set; }

    /// <summary>
    /// 难度匹配比例（0-1）。
    /// </summary>
    public double DifficultyMatch { get; set; }

    /// <summary>
    /// 实际演化代数（达标提前停止时小于上限）。
    /// </summary>
    public int Generations { get; set; }

    /// <summary>
    /// 组卷后按题型分组的统计摘要，如"选择题40道，填空题25道"。
    /// </summary>
    public string TypeStatsText { get; set; } = string.Empty;

    /// <summary>
    /// 组卷后的试卷题目列表。
    /// </summary>
    public List<ManualPaperQuestionDto> Questions { get; set; } = new();

    /// <summary>
    /// 提示信息（配额不足、候选池不足等软失败时给出中文说明）。
    /// </summary>
    public string Message { get; set; } = string.Empty;
}
