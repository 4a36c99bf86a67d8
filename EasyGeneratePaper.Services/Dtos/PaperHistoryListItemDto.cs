/*
 * Row for the paper history list: data_paper columns plus DifficultyLevel, recomputed from
 * DifficultyValue on every read. Values up to 4 give Low, values up to 7 (for example 5.5) give
 * Medium, and anything above 7 gives High.
 */
namespace EasyGeneratePaper.Services.Dtos
{
    /// <summary>历史试卷列表行：data_paper 字段 + 计算得到的难度等级</summary>
    public sealed class PaperHistoryListItemDto
    {
        public long Id { get; set; }
        public string? PaperName { get; set; }
        public double DifficultyValue { get; set; }
        public string? GeneratePaperWay { get; set; }
        public DateTime CreateTime { get; set; }
        public string? PaperData { get; set; }

        /// <summary>来自总难度系数，而非 data_paper.difficulty_level</summary>
        public string DifficultyLevel =>
            DifficultyValue <= 4d ? "Low" :
            DifficultyValue <= 7d ? "Medium" :
            "High";
    }
}
