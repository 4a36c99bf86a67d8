/*
 * Splits a Word document into one question docx and one answer docx per segment, and writes them
 * into an output directory. The path-based Split opens the source read-only and passes it to the
 * document-based Split. That overload first builds a temporary skeleton: a copy of the source with
 * every body child except section properties removed, and with its image and embedded-object parts
 * deleted. For each segment, WriteSegment copies the skeleton, deep-clones the selected top-level
 * body elements by index, hands them to the media migrator, strips the leading marker and blank
 * lead paragraphs, and appends the clones ahead of the section properties. The skeleton is deleted
 * in a finally block whether or not the split succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using EasyGeneratePaper.Services.Common;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 按 <see cref="QuestionSegment"/> 把源文档拆分成每题一份的题目/答案 docx 对。
/// 每个文件以复制“骨架”的方式生成（保留页边距、页眉等节内容），仅替换主体段落。
/// </summary>
public sealed class QuestionDocxSplitter
{
    /// <summary>
    /// Passed to the media migrator for every written file, and used to warn when the temporary
    /// skeleton cannot be deleted.
    /// </summary>
    private readonly ILogger<QuestionDocxSplitter> _logger;

    /// <summary>
    /// 创建按题 docx 分割器。
    /// </summary>
    /// <param name="logger">日志。</param>
    public QuestionDocxSplitter(ILogger<QuestionDocxSplitter> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// 将源文档按题目/答案切分成两个子文档，写入指定目录。
    /// </summary>
    /// <param name="sourceDocx">已正规化的源 docx 路径。</param>
    /// <param name="segments">正则定位的题目段。</param>
    /// <param name="bankDir">输出目录（如 ExerciseBank）。</param>
    /// <param name="nextId">分配文件名所用的 TestQuestion id。</param>
    /// <param name="progress">进度回调 (已完成, 总数)，可选。</param>
    /// <returns>每一题的文件对。</returns>
    /// <exception cref="ArgumentNullException">任一参数为 null。</exception>
    public IReadOnlyList<QuestionFilePair> Split(
        string sourceDocx,
        IReadOnlyList<QuestionSegment> segments,
        string bankDir,
        Func<long> nextId,
        Action<int, int>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(sourceDocx);

        // The source is opened read-only and disposed only after the inner Split returns, so it
        // stays open for the whole split, as that overload requires.
        using var sourceDoc = WordprocessingDocument.Open(sourceDocx, false);
        return Split(sourceDoc, sourceDocx, segments, bankDir, nextId, progress);
    }

    /// <summary>
    /// 使用已打开的正规化源文档执行切分，避免分割步骤再次只读打开后马上关闭。
    /// 调用方必须保证 <paramref name="sourceDoc"/> 在本方法调用期间保持打开。
    /// </summary>
    /// <param name="sourceDoc">已正规化的源文档。</param>
    /// <param name="sourceDocx">已正规化的源 docx 路径，用于生成空模板。</param>
    /// <param name="segments">正则定位的题目段。</param>
    /// <param name="bankDir">输出目录（如 ExerciseBank）。</param>
    /// <param name="nextId">分配文件名所用的 TestQuestion id。</param>
    /// <param name="progress">进度回调 (已完成, 总数)，可选。</param>
    /// <returns>每一题的文件对。</returns>
    /// <exception cref="ArgumentNullException">任一参数为 null。</exception>
    public IReadOnlyList<QuestionFilePair> Split(
        WordprocessingDocument sourceDoc,
        string sourceDocx,
        IReadOnlyList<QuestionSegment> segments,
        string bankDir,
        Func<long> nextId,
        Action<int, int>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(sourceDoc);
        ArgumentNullException.ThrowIfNull(sourceDocx);
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(bankDir);
        ArgumentNullException.ThrowIfNull(nextId);

        // Creates bankDir if it is missing and does nothing if it already exists.
        Directory.CreateDirectory(bankDir);

        var sourcePart = sourceDoc.MainDocumentPart
            ?? throw new InvalidOperationException("源文档缺少主文档部件，无法分割");
        var sourceBody = sourcePart.Document.Body
            ?? throw new InvalidOperationException("源文档缺少 Body，无法分割");

        // 仅收集 Body 的直接子节点（按顺序）：段落、表格、已有的 SectionProperties 等。
        var bodyTop = sourceBody.Elements().ToList();

        // 生成只含 SectionProperties 的“空模板”，作为所有子文档的骨架文件，减少对完整源文档的重复 Load 开销。
        var emptyTemplate = BuildEmptyTemplate(sourceDocx);

        // The finally removes the skeleton even if nextId, a write or the progress callback throws
        // partway through the loop; files already written for earlier segments stay in bankDir.
        try
        {
            var pairs = new List<QuestionFilePair>(segments.Count);
            for (var i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                // nextId is called exactly once per segment, and that one id names both files: id
                // 1205 gives "1205题目.docx" and "1205答案.docx". An existing file with the same name
                // is overwritten.
                var id = nextId();
                var questionPath = Path.Combine(bankDir, $"{id}题目.docx");
                var answerPath = Path.Combine(bankDir, $"{id}答案.docx");

                // The question and answer files are built from the same skeleton and the same
                // bodyTop list. The index lists refer to positions in bodyTop, so an out-of-range
                // index throws.
                WriteSegment(
                    emptyTemplate,
                    sourcePart,
                    bodyTop,
                    segment.QuestionElementIndexes,
                    "【题目】",
                    questionPath);

                WriteSegment(
                    emptyTemplate,
                    sourcePart,
                    bodyTop,
                    segment.AnswerElementIndexes,
                    "【答案】",
                    answerPath);

                pairs.Add(new QuestionFilePair(id, questionPath, answerPath));
                // Reported only after both files of a segment exist; after the third of ten
                // segments the callback receives (3, 10).
                progress?.Invoke(i + 1, segments.Count);
            }

            return pairs;
        }
        finally
        {
            TryDeleteTemplate(emptyTemplate);
        }
    }

    private void WriteSegment(
        string templatePath,
        MainDocumentPart sourceMainPart,
        IReadOnlyList<OpenXmlElement> bodyTop,
        IReadOnlyList<int> keepIndexes,
        string marker,
        string targetPath)
    {
        // Each output starts as a byte copy of the skeleton, so it inherits the source's section
        // settings, headers and styles, but none of its body content.
        File.Copy(templatePath, targetPath, overwrite: true);

        using var targetDoc = WordprocessingDocument.Open(targetPath, isEditable: true);
        var targetPart = targetDoc.MainDocumentPart
            ?? throw new InvalidOperationException("目标文档缺少主文档部件");
        var targetBody = targetPart.Document.Body
            ?? throw new InvalidOperationException("目标文档缺少 Body");

        var clones = new List<OpenXmlElement>(keepIndexes.Count);
        foreach (var index in keepIndexes)
        {
            // Deep clones leave the shared source tree untouched for later segments, because an
            // element that already has a parent cannot be appended to another body.
            clones.Add(bodyTop[index].CloneNode(true));
        }

        // The clones are passed together with the source and target main parts before any trimming
        // or appending, so even paragraphs that are dropped later are seen by the migrator.
        DocxMediaMigrator.MigrateMedia(clones, sourceMainPart, targetPart, _logger);

        // 去掉首段的题干/标记前缀，得到干净的切片
        if (clones.Count > 0 && clones[0] is Paragraph head)
        {
            // Only a leading Paragraph is processed, so a slice that starts with a table keeps its
            // first element unchanged. After the marker is removed, leading whitespace-only runs
            // are dropped. A head left with no text and no drawing, picture or embedded object is
            // removed entirely.
            QuestionDocxParser.RemoveLeadingMarker(head, marker);
            TrimLeadingWhitespaceRuns(head);
            if (IsEmptyParagraph(head))
            {
                clones.RemoveAt(0);
            }
        }

        // 去掉开头再次残留的仅含空白的纯段落
        while (clones.Count > 0 && clones[0] is Paragraph lead && IsEmptyParagraph(lead))
        {
            // Stops at the first table or non-blank paragraph. If every clone is blank, the list
            // empties and the output holds only the skeleton's section properties.
            clones.RemoveAt(0);
        }

        // 把骨架的节属性摘出来，保证它始终位于正文之后
        var sectionProperties = targetBody.Elements<SectionProperties>().FirstOrDefault();
        // If the skeleton has no SectionProperties, the clones are appended on their own and none
        // are added.
        sectionProperties?.Remove();

        foreach (var clone in clones)
        {
            targetBody.Append(clone);
        }

        if (sectionProperties is not null)
        {
            targetBody.Append(sectionProperties);
        }

        targetDoc.Save();
    }

    /// <summary>
    /// 生成一份只含节属性的空 docx，作为所有题目子文档的骨架。
    /// </summary>
    private static string BuildEmptyTemplate(string sourceDocx)
    {
        // The GUID gives every call its own skeleton file in the temp directory, so concurrent
        // splits do not overwrite each other's template.
        var templatePath = Path.Combine(Path.GetTempPath(), $"egp_split_template_{Guid.NewGuid():N}.docx");
        File.Copy(sourceDocx, templatePath, overwrite: true);

        using var doc = WordprocessingDocument.Open(templatePath, isEditable: true);
        var mainPart = doc.MainDocumentPart
            ?? throw new InvalidOperationException("模板缺少主文档部件");
        var body = mainPart.Document.Body
            ?? throw new InvalidOperationException("模板缺少 Body");

        // ToList snapshots the children, because removing them while enumerating Elements()
        // directly would disturb the enumeration. Every SectionProperties child is kept.
        foreach (var element in body.Elements().ToList())
        {
            if (element is SectionProperties)
            {
                continue;
            }

            element.Remove();
        }

        // Runs after the body is emptied. Only image and embedded-object parts directly under the
        // main part are removed; other parts such as headers keep their own relationships.
        DeleteMediaParts(mainPart);

        doc.Save();
        return templatePath;
    }

    /// <summary>
    /// 删除主文档部件下所有媒体型部件（图片、OLE 嵌入对象），连同它们各自的子部件一起清掉。
    /// 去掉正文后这些部件已无任何引用，保留它们只会让骨架膨胀。
    /// </summary>
    private static void DeleteMediaParts(MainDocumentPart mainPart)
    {
        // 先快照，避免在遍历时修改父容器
        var mediaParts = mainPart.Parts
            .Select(p => p.OpenXmlPart)
            .Where(part => part is ImagePart || part is EmbeddedObjectPart)
            .ToList();

        foreach (var mediaPart in mediaParts)
        {
            DeletePartRecursive(mediaPart, mainPart);
        }
    }

    /// <summary>
    /// 递归删除部件：先删除其所有子部件（如 embeddings、图片副本），再将自身从拥有者 <paramref name="owner"/> 中移除。
    /// 避免在还有父部件引用时先删子部件而报“其他部件仍然引用此部件”。
    /// </summary>
    private static void DeletePartRecursive(OpenXmlPart part, OpenXmlPartContainer owner)
    {
        // 先删除当前存储对象的所有子部件
        foreach (var child in part.Parts.Select(p => p.OpenXmlPart).ToList())
        {
            // Depth-first: a part's children are deleted from that part before the part itself is
            // deleted from its owner.
            DeletePartRecursive(child, part);
        }

        // 最后用正确的父容器删除自身
        owner.DeletePart(part);
    }

    /// <summary>
    /// 尽力删除分割时生成的临时模板；失败仅记录日志，不阻断流程。
    /// </summary>
    /// <param name="templatePath">临时模板路径。</param>
    private void TryDeleteTemplate(string templatePath)
    {
        // Only IO and access errors are swallowed. Any other exception escapes the caller's
        // finally and replaces an exception that was already propagating.
        try
        {
            if (File.Exists(templatePath))
            {
                File.Delete(templatePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "清理分割空模板失败：{TemplatePath}", templatePath);
        }
    }

    /// <summary>
    /// A paragraph counts as empty only when its text is null or whitespace and it contains no
    /// Drawing, Picture or EmbeddedObject at any depth, so a paragraph holding just an inline image
    /// is kept.
    /// </summary>
    private static bool IsEmptyParagraph(Paragraph paragraph)
    {
        if (!string.IsNullOrWhiteSpace(paragraph.InnerText))
        {
            return false;
        }

        var hasDrawing = paragraph.Descendants<Drawing>().Any();
        var hasPicture = paragraph.Descendants<Picture>().Any();
        var hasObject = paragraph.Descendants<EmbeddedObject>().Any();
        return !hasDrawing && !hasPicture && !hasObject;
    }

    private static void TrimLeadingWhitespaceRuns(Paragraph paragraph)
    {
        // Only direct Run children are checked, and the loop stops at the first run with visible
        // content. Non-run children such as bookmarks are neither checked nor removed.
        foreach (var run in paragraph.Elements<Run>().ToList())
        {
            if (!IsWhitespaceRun(run))
            {
                break;
            }

            run.Remove();
        }
    }

    /// <summary>
    /// Only Text descendants count as text, so a run containing just a tab or a break, with no
    /// drawing, picture or object, is treated as whitespace and removed.
    /// </summary>
    private static bool IsWhitespaceRun(Run run)
    {
        var hasText = run.Descendants<Text>().Any(t => !string.IsNullOrWhiteSpace(t.Text));
        if (hasText)
        {
            return false;
        }

        var hasDrawing = run.Descendants<Drawing>().Any();
        var hasPicture = run.Descendants<Picture>().Any();
        var hasObject = run.Descendants<EmbeddedObject>().Any();
        return !hasDrawing && !hasPicture && !hasObject;
    }
}
