/*
 * Data carriers for question correction: the list row, its paged wrapper, and a summary of a
 * question's current classification shown as text.
 */
using System;

namespace EasyGeneratePaper.Services.Dtos
{
    public sealed class QuestionCorrectionItemDto
    {
        public long TestQuestionId { get; set; }
        public string? QuestionNo { get; set; }
        public DateTime CreateTime { get; set; }
    }

    /// <summary>纠错列表分页结果</summary>
    public sealed class QuestionCorrectionPagedResultDto
    {
        public List<QuestionCorrectionItemDto> Items { get; set; } = [];
        /// <summary>
        /// Like TotalPages, these paging values are set by the caller and are not checked against
        /// one another here.
        /// </summary>
        public int TotalCount { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
    }

    /// <summary>
    /// The text fields start as empty strings, so they are never null unless assigned null.
    /// </summary>
    public sealed class QuestionCorrectionInfoDto
    {
        public double DifficultyValue { get; set; }
        public string TestPointText { get; set; } = string.Empty;
        public string QuestionTypeText { get; set; } = string.Empty;
        public string QuestionOrginText { get; set; } = string.Empty;

    }
}
