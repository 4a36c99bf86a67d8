/*
 * Copies a Word paper into an output folder under a derived name, then edits the copy in place.
 * Each paragraph that starts with a question number or an answer prefix gets that prefix replaced
 * by 【题目】 or 【答案】. ProcessAsync runs ProcessCore on a thread-pool task, and ProcessCore walks
 * every paragraph in the body. For each paragraph, ReplaceLeadingIdentifier reads the joined text,
 * strips the matched characters across runs and prepends a formatted marker run. Marker counts are
 * returned, and the copy is deleted if anything fails after it was made.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using EasyGeneratePaper.Services.Dtos;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 自动增加标识符服务。
/// 在目标文件夹复制一份源试卷后，为每道题的题干首段与答案区首段补上标识符。
/// </summary>
public sealed class AutoAddIdentifierService : IAutoAddIdentifierService
{
    private const string QuestionMarker = "【题目】";
    private const string AnswerMarker = "【答案】";

    private readonly ILogger<AutoAddIdentifierService> _logger;

    public AutoAddIdentifierService(ILogger<AutoAddIdentifierService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public string BuildOutputPath(string sourceFilePath, string outputFolderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolderPath);

        var sourceName = Path.GetFileNameWithoutExtension(sourceFilePath);
        // Example: source 期中.doc with folder out gives out\期中[已加标识符].docx; the extension is always
        // .docx whatever the source had.
        return Path.Combine(outputFolderPath, sourceName + "[已加标识符].docx");
    }

    /// <inheritdoc />
    public Task<AutoAddIdentifierResult> ProcessAsync(
        string sourceFilePath,
        string outputFolderPath,
        bool overwrite,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolderPath);

        // The token is also passed to Task.Run, so a token that is already cancelled yields a
        // cancelled task without ProcessCore running.
        return Task.Run(() => ProcessCore(sourceFilePath, outputFolderPath, overwrite, cancellationToken), cancellationToken);
    }

    private AutoAddIdentifierResult ProcessCore(
        string sourceFilePath,
        string outputFolderPath,
        bool overwrite,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException("找不到源文件", sourceFilePath);

        if (!Directory.Exists(outputFolderPath))
            throw new DirectoryNotFoundException("导出文件夹不存在");

        var outputPath = BuildOutputPath(sourceFilePath, outputFolderPath);
        var result = new AutoAddIdentifierResult { OutputFilePath = outputPath };

        // The copy stays outside the try: with overwrite false an existing output file makes Copy
        // throw, and that file is the user's, so the cleanup below must not delete it.
        File.Copy(sourceFilePath, outputPath, overwrite);

        try
        {
            // The using declaration is scoped to the try block, so the package is closed before
            // the catch runs and TryDeleteOutput can remove the file.
            using var document = WordprocessingDocument.Open(outputPath, true);
            var body = (document.MainDocumentPart
                ?? throw new InvalidOperationException("文件缺少主文档部件，可能不是有效的 Word 文档")).Document.Body
                ?? throw new InvalidOperationException("主文档缺少 Body，无法处理");

            // Checked once before editing; a cancellation here throws inside the try, so the
            // copied file is deleted before the exception propagates.
            cancellationToken.ThrowIfCancellationRequested();

            // Descendants also yields paragraphs nested in tables and other containers, so those
            // are marked too; each paragraph receives at most one marker.
            foreach (var paragraph in body.Descendants<Paragraph>())
            {
                var marker = ReplaceLeadingIdentifier(paragraph);
                if (marker == QuestionMarker)
                    result.QuestionMarkerCount++;
                else if (marker == AnswerMarker)
                    result.AnswerMarkerCount++;
            }

            document.Save();
            result.Success = true;
            _logger.LogInformation(
                "自动增加标识符处理完成：源 {Source} → 目标 {Output}，添加【题目】{QuestionCount} 个、【答案】{AnswerCount} 个",
                sourceFilePath, outputPath, result.QuestionMarkerCount, result.AnswerMarkerCount);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "自动增加标识符处理失败，已尝试清理目标文件：{OutputPath}", outputPath);
            TryDeleteOutput(outputPath);
            // Rethrows with the original stack after cleanup, so callers see the real failure
            // rather than a result with Success false.
            throw;
        }
    }

    /// <summary>
    /// 检测段落文本的前导序号/答案前缀；命中时把匹配到的前缀替换为标识符。
    /// 返回注入的标识符，未命中返回 null。
    /// </summary>
    private static string? ReplaceLeadingIdentifier(Paragraph paragraph)
    {
        // Materialised once so the offsets computed from the joined text and the later removal
        // refer to the same nodes in the same order.
        var texts = GetBodyTextNodes(paragraph).ToList();
        if (texts.Count == 0)
            return null;

        var combined = string.Concat(texts.Select(t => t.Text ?? string.Empty));
        var trimmed = combined.TrimStart();
        if (trimmed.Length == 0)
            return null;

        // Leading whitespace is cut together with the prefix: for '  1、题目' the offset is 2 and the
        // match is 2 characters, so range [0,4) is removed, leaving '题目'.
        var leadingOffset = combined.Length - trimmed.Length;

        string marker;
        int matchedLength;
        if (TryMatchQuestionPrefix(trimmed, out matchedLength))
        {
            marker = QuestionMarker;
        }
        else if (TryMatchAnswerPrefix(trimmed, out matchedLength))
        {
            marker = AnswerMarker;
        }
        else
        {
            return null;
        }

        RemoveTextRange(texts, 0, leadingOffset + matchedLength);
        InsertMarkerRun(paragraph, marker);
        return marker;
    }

    /// <summary>
    /// 题干序号：1、 或 1.（纯序号后跟分隔符；排除小数如 9.9 和目录式 1.1）。
    /// </summary>
    private static bool TryMatchQuestionPrefix(string text, out int matchedLength)
    {
        matchedLength = 0;
        if (text.Length < 2 || !char.IsDigit(text[0]))
            return false;

        // Example: for '12、题' the scan stops at i=2, finds 、 and matches 3 characters; '123' alone
        // runs off the end and fails.
        var i = 0;
        while (i < text.Length && char.IsDigit(text[i]))
            i++;

        if (i >= text.Length)
            return false;

        if (text[i] == '、')
        {
            matchedLength = i + 1;
            return true;
        }

        if (text[i] == '.')
        {
            // A digit right after the dot means a decimal or a heading number such as 9.9 or 1.1,
            // so there is no match; '3.' at the end of the text still matches 2 characters.
            if (i + 1 < text.Length && char.IsDigit(text[i + 1]))
                return false;

            matchedLength = i + 1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// 答案前缀：答案、答案: 或 答案：（冒号一并替换），答案后跟空白时仅替换“答案”。
    /// </summary>
    private static bool TryMatchAnswerPrefix(string text, out int matchedLength)
    {
        matchedLength = 0;
        if (!text.StartsWith("答案", StringComparison.Ordinal))
            return false;

        // Exactly '答案' is matched whole; otherwise the third character decides. A colon of either
        // width is consumed too, whitespace is left in place after the marker, and anything else,
        // such as '答案是', is not a prefix.
        if (text.Length == 2)
        {
            matchedLength = 2;
            return true;
        }

        var next = text[2];
        if (next == ':' || next == '：')
        {
            matchedLength = 3;
            return true;
        }

        if (char.IsWhiteSpace(next))
        {
            matchedLength = 2;
            return true;
        }

        return false;
    }

    /// <summary>
    /// 段落中的正文 Text 节点，排除浮动锚定对象与 AlternateContent 内的内容。
    /// </summary>
    private static IEnumerable<Text> GetBodyTextNodes(Paragraph paragraph)
    {
        // Text inside floating anchored drawings and AlternateContent is skipped, so text-box
        // content is neither part of the prefix check nor trimmed.
        return paragraph.Descendants<Text>()
            .Where(t => !t.Ancestors<DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor>().Any()
                     && !t.Ancestors<AlternateContent>().Any());
    }

    /// <summary>
    /// 按拼接坐标截去 [start, end) 范围内的字符，可跨越多个 Run，不切分 Run。
    /// </summary>
    private static void RemoveTextRange(IReadOnlyList<Text> texts, int start, int end)
    {
        var offset = 0;
        foreach (var text in texts)
        {
            var content = text.Text ?? string.Empty;
            var nodeStart = offset;
            var nodeEnd = offset + content.Length;
            offset = nodeEnd;

            // Ranges are in joined-text coordinates, so each node's span comes from the running
            // offset; nodes wholly outside the range are left untouched.
            if (nodeEnd <= start || nodeStart >= end)
                continue;

            // Example: nodes '1' and '、题' with range [0,2): the first loses length 1 at local 0
            // and becomes empty, and the second loses length 1 at local 0, keeping '题'. Emptied
            // Text nodes stay in the tree.
            var local = Math.Max(nodeStart, start) - nodeStart;
            var length = Math.Min(nodeEnd, end) - nodeStart - local;
            text.Text = content.Remove(local, length);
        }
    }

    /// <summary>
    /// 在段落开头插入标识符 Run，并复用首个 Run 的 RunProperties 保持格式一致。
    /// </summary>
    private static void InsertMarkerRun(Paragraph paragraph, string marker)
    {
        var markerRun = new Run();
        // Only direct child runs are considered; the properties are deep-copied so the marker run
        // owns its own element and later edits to either run stay separate.
        var firstRun = paragraph.Elements<Run>().FirstOrDefault();
        if (firstRun?.RunProperties is not null)
            markerRun.Append(firstRun.RunProperties.CloneNode(true));

        // Preserve keeps any spaces in the marker text when Word reads the document.
        markerRun.Append(new Text(marker) { Space = SpaceProcessingModeValues.Preserve });
        OpenXmlHelpers.PrependRun(paragraph, markerRun);
    }

    private void TryDeleteOutput(string outputPath)
    {
        try
        {
            // Only IO and permission errors are caught and logged here, so the original exception
            // from ProcessCore still reaches the caller.
            if (File.Exists(outputPath))
                File.Delete(outputPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "清理失败的目标文件失败：{OutputPath}", outputPath);
        }
    }
}
