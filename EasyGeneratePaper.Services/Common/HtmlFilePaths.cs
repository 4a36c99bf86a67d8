using System.IO;

namespace EasyGeneratePaper.Services.Common
{
    /// <summary>
    /// 题目 HTML 与附属资源路径约定（审核通过 / 相似题复制批次共用）。
    /// </summary>
    internal static class HtmlFilePaths
    {
        /// <summary>
        /// HTML 根目录名称。
        /// </summary>
        public const string HtmlDirectoryName = "HTML";

        /// <summary>
        /// 题干子目录名称（用于拼接 html 路径）。
        /// </summary>
        public const string QuestionSubDirName = "Question";

        /// <summary>
        /// 答案子目录名称（用于拼接 html 路径）。
        /// </summary>
        public const string AnswerSubDirName = "Answer";

        /// <summary>
        /// HTML 附属文件夹后缀（题目.files / 答案.files）。
        /// </summary>
        public const string FilesSuffix = ".files";

        /// <summary>
        /// 题干 HTML 路径：{root}\HTML\Question\{id}题目.html
        /// </summary>
        public static string QuestionHtmlPath(string root, long id)
            => Path.Combine(root, HtmlDirectoryName, QuestionSubDirName, $"{id}题目.html");

        /// <summary>
        /// 答案 HTML 路径：{root}\HTML\Answer\{id}答案.html
        /// </summary>
        public static string AnswerHtmlPath(string root, long id)
            => Path.Combine(root, HtmlDirectoryName, AnswerSubDirName, $"{id}答案.html");

        /// <summary>
        /// 与 html 文件同级的 .files 附属目录：Path.ChangeExtension(htmlPath, null) + ".files"
        /// </summary>
        public static string FilesDirectoryPath(string htmlPath)
            => Path.ChangeExtension(htmlPath, null) + FilesSuffix;

        /// <summary>
        /// 题干、答案 HTML 及其 .files 路径（审核保存时用于清理旧产物）。
        /// </summary>
        public static IEnumerable<string> GetHtmlArtifactPaths(string root, long id)
        {
            // The order is fixed: the two HTML files first, then their .files directories.
            string questionHtml = QuestionHtmlPath(root, id);
            string answerHtml = AnswerHtmlPath(root, id);
            yield return questionHtml;
            yield return answerHtml;
            yield return FilesDirectoryPath(questionHtml);
            yield return FilesDirectoryPath(answerHtml);
        }
    }
}
