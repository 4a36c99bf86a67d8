/*
 * Data carriers for duplicate checking: per-batch counts, and one review row per match found.
 */
namespace EasyGeneratePaper.Services.Dtos
{
    /// <summary>相似题批次摘要。</summary>
    public class QuestionDuplicateCheckSummaryDto
    {
        /// <summary>批次内已审核题目数量。</summary>
        public int TotalCount { get; set; }

        /// <summary>疑似重复题数量。</summary>
        public int DuplicateCount { get; set; }
    }

    /// <summary>相似题复核行。</summary>
    public sealed class QuestionDuplicateReviewItemDto
    {
        /// <summary>
        /// Pairs an existing question with the pending question it was matched against, and gives
        /// the HTML path of each for side-by-side review.
        /// </summary>
        public long ResultId { get; set; }
        public long DatabaseTestQuestionId { get; set; }
        public long DuplicateCheckTestQuestionId { get; set; }
        /// <summary>
        /// Similarity score of the pair; its range is not fixed here.
        /// </summary>
        public double SimilaryValue { get; set; }
        public string? ExistingHtmlPath { get; set; }
        public string? PendingHtmlPath { get; set; }
        public int PendingCount { get; set; }
    }
}
