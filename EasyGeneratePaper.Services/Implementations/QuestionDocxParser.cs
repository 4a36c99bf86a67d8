/*
 * Splits a Word document's body, read through the Open XML SDK, into question and answer blocks,
 * starting a block at each paragraph whose text begins with 【题目】 or 【答案】. Parse walks the
 * top-level body elements once, opening a new index list at each marker paragraph and adding the
 * following elements to it until the next marker; elements before the first marker are ignored. It
 * then records counts, error messages for missing or unequal markers, a paper type taken from the
 * marker order, and pairs the i-th question with the i-th answer. Stored indexes are positions in
 * Body.Elements(), so they match only that body as it was parsed.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Implementations;

// ---------------------------------------------------------------------------
// 公共数据类型
// ---------------------------------------------------------------------------

/// <summary>解析后的单道题目，题目段和答案段一一对应。</summary>
public sealed class QuestionSegment
{
    /// <summary>题目正文文本（已去除【题目】标识）。</summary>
    public string QuestionText { get; set; } = string.Empty;

    /// <summary>组成本题的题目正文段落元素索引列表（0-by，相对于 Body.Elements()）。</summary>
    public List<int> QuestionElementIndexes { get; set; } = [];

    /// <summary>组成本题的答案正文段落元素索引列表（0-by，相对于 Body.Elements()）。</summary>
    public List<int> AnswerElementIndexes { get; set; } = [];
}

/// <summary>解析试题 Word 文档后的完整结果。</summary>
public sealed class QuestionDocxParseResult
{
    /// <summary>题目数量。</summary>
    public int QuestionCount { get; set; }

    /// <summary>答案数量。</summary>
    public int AnswerCount { get; set; }

    /// <summary>根据答案出现顺序判定的试卷类型。</summary>
    public QuestionPaperType PaperType { get; set; }

    /// <summary>有序的题目-答案配对列表，索引从 0 开始。</summary>
    public List<QuestionSegment> Segments { get; set; } = [];

    /// <summary>解析过程中的错误或提示信息。</summary>
    public List<string> Errors { get; set; } = [];
}

// ---------------------------------------------------------------------------
// 解析器
// ---------------------------------------------------------------------------

/// <summary>
/// 解析试题 Word 文档，识别【题目】和【答案】标识符，
/// 校验题目与答案数量是否一一对应，并提供结构化的解析结果。
/// </summary>
public sealed class QuestionDocxParser
{
    /// <summary>题目的纯文本标识。</summary>
    public const string QuestionMarker = "【题目】";

    /// <summary>答案的纯文本标识。</summary>
    public const string AnswerMarker = "【答案】";

    /// <summary>
    /// 打开指定 Word 文档并解析题目与答案配对关系。
    /// </summary>
    /// <param name="filePath">Word 文档的绝对路径或相对路径。</param>
    /// <returns>包含配对列表及错误信息的解析结果。</returns>
    public QuestionDocxParseResult Parse(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("找不到试题文件", filePath);
        }

        // Opened read-only and disposed when this method returns, after the other overload has
        // finished with it.
        using var document = WordprocessingDocument.Open(filePath, isEditable: false);
        return Parse(document);
    }

    /// <summary>
    /// 直接从已打开的 WordprocessingDocument 解析配对关系。
    /// 适用于文档已由调用方管理生命周期的场景。
    /// </summary>
    public QuestionDocxParseResult Parse(WordprocessingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var result = new QuestionDocxParseResult();

        // A missing main part or body throws instead of adding to Errors. ToList fixes the
        // positions, so i below equals the element's index in Body.Elements().
        var elements = ((document.MainDocumentPart
                        ?? throw new InvalidOperationException("文件中缺少主文档部件，可能不是有效的 Word 文档"))
                       .Document.Body
                       ?? throw new InvalidOperationException("主文档缺少 Body，无法解析"))
                       .Elements().ToList();

        var questionElementIndexLists = new List<List<int>>();
        var answerElementIndexLists = new List<List<int>>();
        var questionTexts = new List<string>();

        // One entry per marker in document order, for example Q, Q, A, A; used only to decide
        // PaperType.
        var orderedMarkers = new List<char>();

        // '\0' means no marker has been seen yet; elements met in this state join no block.
        char currentZone = '\0';

        List<int>? currentIndexList = null;

        for (var i = 0; i < elements.Count; i++)
        {
            var element = elements[i];
            // Skipped elements still use up their index i, so later indexes stay aligned with
            // Body.Elements().
            if (element is SectionProperties)
                continue;

            if (element is Paragraph paragraph)
            {
                // Only paragraphs can start a block; a table whose text begins with a marker just
                // joins the current block.
                var leadingMarker = GetLeadingMarker(paragraph);

                if (leadingMarker == QuestionMarker)
                {
                    currentIndexList = new List<int>();
                    questionElementIndexLists.Add(currentIndexList);
                    orderedMarkers.Add('Q');
                    currentZone = 'Q';

                    currentIndexList.Add(i);

                    // The question text starts as this paragraph's text with the first marker
                    // occurrence removed.
                    questionTexts.Add(StripMarkerFromText(GetBodyText(paragraph), QuestionMarker));

                    continue;
                }

                if (leadingMarker == AnswerMarker)
                {
                    currentIndexList = new List<int>();
                    answerElementIndexLists.Add(currentIndexList);
                    orderedMarkers.Add('A');
                    currentZone = 'A';

                    currentIndexList.Add(i);

                    continue;
                }
            }

            // Every non-marker element, tables included, joins the open block; only question
            // blocks also collect text.
            if ((currentZone == 'A' || currentZone == 'Q') && currentIndexList != null)
            {
                currentIndexList.Add(i);

                if (currentZone == 'Q')
                {
                    // [^1] is the current question, because zone Q is set only right after a
                    // question text is added. Example: "【题目】1+1=?" followed by "A. 2" gives
                    // "1+1=?\nA. 2".
                    questionTexts[^1] += "\n" + GetBodyText(element);
                }

                continue;
            }
        }

        result.QuestionCount = questionElementIndexLists.Count;
        result.AnswerCount = answerElementIndexLists.Count;

        if (result.QuestionCount == 0)
        {
            result.Errors.Add("文档中未找到【题目】标识，请确认文档使用了【题目】作为题目标识符。");
        }

        if (result.AnswerCount == 0)
        {
            result.Errors.Add("文档中未找到【答案】标识，请确认文档使用了【答案】作为答案标识符。");
        }

        // Reported only when both counts are nonzero, since the zero cases have their own
        // messages. The result is still returned, so callers must check Errors.
        if (result.QuestionCount > 0 && result.AnswerCount > 0
            && result.QuestionCount != result.AnswerCount)
        {
            result.Errors.Add(
                $"【题目】与【答案】数量不一致：题目 {result.QuestionCount} 道，答案 {result.AnswerCount} 条，" +
                "无法一一对应，请检查文档后重试。");
        }

        // PaperType stays at its default when no answer marker exists. Example: Q Q A A is
        // AnswersAtEnd; Q A Q A is AnswerAfterEachQuestion.
        var firstAnswerPos = orderedMarkers.IndexOf('A');
        if (firstAnswerPos >= 0)
        {
            // Q Q A A has no Q after the first A and is AnswersAtEnd; Q A Q A is
            // AnswerAfterEachQuestion. With no answer marker PaperType keeps its default.
            var hasQuestionAfterAnswer = orderedMarkers.Skip(firstAnswerPos + 1).Contains('Q');
            result.PaperType = hasQuestionAfterAnswer
                ? QuestionPaperType.AnswerAfterEachQuestion
                : QuestionPaperType.AnswersAtEnd;
        }

        // Pairs by position. Example: 3 questions and 2 answers give 2 segments; the third
        // question is left out and the mismatch message explains why.
        var pairCount = Math.Min(result.QuestionCount, result.AnswerCount);
        for (var i = 0; i < pairCount; i++)
        {
            result.Segments.Add(new QuestionSegment
            {
                QuestionElementIndexes = questionElementIndexLists[i],
                AnswerElementIndexes = answerElementIndexLists[i],
                QuestionText = questionTexts[i].Trim()
            });
        }

        return result;
    }

    /// <summary>
    /// 返回段落文本开头的标识符类型，若不属于任一标识则返回 null。
    /// 文本需以标识符作为开头，不是 contains 而是 StartsWith。
    /// </summary>
    public static string? GetLeadingMarker(Paragraph paragraph)
    {
        // TrimStart lets leading whitespace precede the marker. Text inside drawing anchors and
        // AlternateContent is not considered, as GetBodyText excludes it. Comparison is ordinal.
        var body = GetBodyText(paragraph).TrimStart();

        if (body.StartsWith(QuestionMarker, StringComparison.Ordinal))
            return QuestionMarker;

        if (body.StartsWith(AnswerMarker, StringComparison.Ordinal))
            return AnswerMarker;

        return null;
    }

    /// <summary>
    /// 原地移除段落开头的指定标识符文本（保留 Run 的原有格式）。
    /// </summary>
    public static void RemoveLeadingMarker(Paragraph paragraph, string marker)
    {
        // The marker may be split across several runs, so positions are computed over the
        // concatenated text of all Text nodes.
        var texts = paragraph.Descendants<Text>().ToList();
        if (texts.Count == 0) return;

        var fullText = string.Concat(texts.Select(t => t.Text ?? string.Empty));
        // IndexOf finds the first occurrence anywhere in the paragraph text.
        var markerStart = fullText.IndexOf(marker, StringComparison.Ordinal);
        if (markerStart < 0) return;

        var markerEnd = markerStart + marker.Length;

        var accumulated = 0;
        foreach (var text in texts)
        {
            var content = text.Text ?? string.Empty;
            var nodeStart = accumulated;
            var nodeEnd = accumulated + content.Length;
            accumulated = nodeEnd;

            // Nodes wholly before or after the marker span are left unchanged, which keeps their
            // run formatting.
            if (nodeEnd <= markerStart || nodeStart >= markerEnd)
                continue;

            // Example: nodes "【题" and "目】abc" with the marker at 0..4. The first node spans 0..2
            // and loses characters 0..2, becoming empty. The second spans 2..7, gets removeFrom 0
            // and removeTo 2, and becomes "abc".
            var removeFrom = Math.Max(nodeStart, markerStart) - nodeStart;
            var removeTo = Math.Min(nodeEnd, markerEnd) - nodeStart;
            text.Text = content.Remove(removeFrom, removeTo - removeFrom);
        }
    }

    /// <summary>
    /// Text under drawing Anchor elements and AlternateContent is excluded, so content of floating
    /// shapes does not affect marker detection or question text.
    /// </summary>
    private static string GetBodyText(OpenXmlElement element)
        => string.Concat(element.Descendants<Text>()
                                  .Where(t => t.Ancestors<DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor>().Any() is false)
                                  .Where(t => t.Ancestors<AlternateContent>().Any() is false)
                                  .Select(t => t.Text ?? string.Empty));

    private static string StripMarkerFromText(string text, string marker)
    {
        var markerIndex = text.IndexOf(marker, StringComparison.Ordinal);
        // Only the first occurrence is removed; later occurrences in the text remain.
        return markerIndex >= 0 ? text.Remove(markerIndex, marker.Length) : text;
    }
}
