/*
 * Data carriers for question auditing: the pending list row and its paged wrapper, the payload
 * submitted on save, and the HTML paths produced afterwards.
 */
namespace EasyGeneratePaper.Services.Dtos
{
    /// <summary>待审核列表行</summary>
    public sealed class QuestionAuditItemDto
    {
        public long TestQuestionId { get; set; }
        public DateTime InputDateTime { get; set; }
    }

    /// <summary>待审核列表分页结果</summary>
    public sealed class QuestionAuditPagedResultDto
    {
        public List<QuestionAuditItemDto> Items { get; set; } = [];
        public int TotalCount { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// Stored as given; nothing here derives it from TotalCount and PageSize.
        /// </summary>
        public int TotalPages { get; set; }
    }

    /// <summary>审核保存提交 DTO</summary>
    public sealed class AuditSubmissionDto
    {
        public long TestQuestionId { get; set; }
        public long TestQuestionTypeId { get; set; }
        /// <summary>
        /// Identifies the question's origin, alongside the type id above.
        /// </summary>
        public long TestQuestionOrginId { get; set; }
        public double DifficultyValue { get; set; }

        /// <summary>选中的知识点 ID 列表（三级树子节点）</summary>
        public List<long> SelectedTestPointIds { get; set; } = [];
    }

    /// <summary>
    /// Holds both the question and answer HTML paths; either can be null.
    /// </summary>
    public sealed class QuestionAuditHtmlResultDto
    {
        public string? QuestionHtmlPath { get; set; }
        public string? AnswerHtmlPath { get; set; }
    }

    /// <summary>审核通过后题目 HTML 生成结果。</summary>
    public sealed class QuestionHtmlResultDto
    {
        public string? QuestionHtmlPath { get; set; }
    }
}
