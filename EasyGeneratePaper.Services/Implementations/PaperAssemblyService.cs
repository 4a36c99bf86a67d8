/*
 * Builds Word files from per-question source docx files. AssembleDocx creates a fresh document,
 * adds an optional title, groups items by question type in order of first appearance, writes a
 * numbered heading for each group and appends each question through AppendQuestion before closing
 * with an A4 section. AppendSourceBody opens the source path given by the audit service, clones
 * its body without top-level SectionProperties, migrates media and prefixes the first paragraph.
 * Missing, non-docx, empty or unreadable sources become placeholder paragraphs.
 * AssembleAndExportAsync runs this three times over the same items, and only the comment kind
 * receives metadata.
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
/// 选题组卷拼装服务实现：
/// 按既有后端基准算法拼出试卷/答案/讲评卷三份 .docx（与 C# WinForm、试点 Java 等价）。
/// </summary>
public sealed class PaperAssemblyService : IPaperAssemblyService
{
    /// <summary>试卷拼装类型（内部枚举，对齐 PaperService.getDocxBySortId 的三个方法重载）。</summary>
    private enum AssemblyKind
    {
        Paper,
        Answer,
        Comment
    }

    private readonly IQuestionAuditHtmlService _auditHtmlService;
    private readonly IQuestionMetadataService _metadataService;
    private readonly ILogger<PaperAssemblyService> _logger;

    public PaperAssemblyService(
        IQuestionAuditHtmlService auditHtmlService,
        IQuestionMetadataService metadataService,
        ILogger<PaperAssemblyService> logger)
    {
        _auditHtmlService = auditHtmlService;
        _metadataService = metadataService;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<string> AssemblePaperDocxAsync(
        IReadOnlyList<PaperQuestionItem> items,
        string outputPath,
        string? paperName = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // The full path always has a directory part, so a bare file name creates (or finds) the
        // current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        // The whole document is built synchronously, so the returned task is already completed. ct
        // is checked only between groups and questions.
        AssembleDocx(items, outputPath, AssemblyKind.Paper, paperName, null, ct);
        return Task.FromResult(outputPath);
    }

    /// <inheritdoc />
    public async Task<PaperAssemblyResult> AssembleAndExportAsync(
        PaperAssemblyRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.PaperName))
        {
            throw new InvalidOperationException("试卷名称不能为空");
        }
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new InvalidOperationException("导出目录不能为空");
        }
        Directory.CreateDirectory(request.OutputDirectory);

        // Characters that are invalid in file names (a slash, a colon, …) become underscores, so
        // the three files always land in OutputDirectory itself.
        var fileName = string.Join("_", request.PaperName.Split(Path.GetInvalidFileNameChars()));
        // Split cuts at every invalid character and Join puts one underscore in each cut. Where
        // '/' is invalid, "期中/数学" becomes "期中_数学" and "a//b" becomes "a__b".
        var paperPath = Path.Combine(request.OutputDirectory, $"{fileName}-试卷.docx");
        var answerPath = Path.Combine(request.OutputDirectory, $"{fileName}-答案.docx");
        var commentPath = Path.Combine(request.OutputDirectory, $"{fileName}-讲评卷.docx");

        // 讲评卷信息块：一次查全部题目元信息；查询失败降级为空（缺失时 AppendMetadataBlock 跳过信息块）
        var metadata = await GetMetadataAsync(request.Items, ct);

        // The three files are written in sequence. If one throws, the files before it stay on disk
        // and the later ones are not created. Each call reopens every source file it needs.
        AssembleDocx(request.Items, paperPath, AssemblyKind.Paper, request.PaperName, null, ct);
        AssembleDocx(request.Items, answerPath, AssemblyKind.Answer, request.PaperName, null, ct);
        AssembleDocx(request.Items, commentPath, AssemblyKind.Comment, request.PaperName, metadata, ct);

        return new PaperAssemblyResult
        {
            PaperDocxPath = paperPath,
            AnswerDocxPath = answerPath,
            CommentDocxPath = commentPath
        };
    }

    /// <summary>
    /// 讲评卷专用：一次查全部候选题目元信息（审核文件服务 GET /api/v1/question/metadata）。
    /// 查询失败仅记录警告并降级为空字典（讲评卷仍可生成，信息块跳过），不阻断拼卷。
    /// </summary>
    private async Task<IReadOnlyDictionary<long, QuestionMetadataDto>> GetMetadataAsync(
        IReadOnlyList<PaperQuestionItem> items,
        CancellationToken ct)
    {
        // Every exception is caught here, including a cancellation through ct. A cancelled query
        // therefore surfaces later, at the first ThrowIfCancellationRequested inside AssembleDocx.
        try
        {
            return await _metadataService.GetMetadataAsync(
                items.Select(i => i.TestQuestionId).ToList(), ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "题目元信息查询失败，讲评卷信息块降级为空");
            return new Dictionary<long, QuestionMetadataDto>();
        }
    }

    /// <summary>
    /// 三份拼卷的共用骨架（对齐 Java PaperService.getDocxBySortId 重载 X）：
    /// 标题段 + 按题型分组 + 节末 sectPr（兜底）。
    /// </summary>
    private void AssembleDocx(
        IReadOnlyList<PaperQuestionItem> items,
        string outputPath,
        AssemblyKind kind,
        string? paperName,
        IReadOnlyDictionary<long, QuestionMetadataDto>? metadata,
        CancellationToken ct)
    {
        using var document = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var targetMainPart = document.AddMainDocumentPart();
        // The body starts empty, so the title, group headings and question blocks appear in
        // exactly the order they are appended below.
        targetMainPart.Document = new Document(new Body());
        var body = targetMainPart.Document.Body!;

        // 试卷名标题段（仅试卷拼装出现，对齐 Java getTitleText）
        if (!string.IsNullOrWhiteSpace(paperName))
        {
            // The trimmed name is written in every call that gets a non-blank name, and
            // AssembleAndExportAsync passes PaperName to all three kinds. A null name from
            // AssemblePaperDocxAsync skips the title.
            body.Append(OpenXmlHelpers.CreatePaperTitleParagraph(paperName.Trim()));
        }

        var section = 0;
        // 按题型分组，题型顺序 = 题目顺序（对齐 Java：按第一个出现的题型分组）
        foreach (var group in items.GroupBy(i => i.TestQuestionTypeId))
        {
            ct.ThrowIfCancellationRequested();
            section++;
            var group_items = group.ToList();
            // The heading takes the first item's type name. Names on the other items of the group
            // are not read.
            var typeName = group_items[0].QuestionTypeName;
            var titleText = $"{OpenXmlHelpers.NumberToChinese(section)}、{typeName}（本大题共 {group_items.Count} 道小题）";
            body.Append(OpenXmlHelpers.CreateTitleParagraph(titleText));

            // 间距行数 = 该题型第一题的配置值，对齐 Java：在循环外取 get(0) 一次
            var spacingLines = Math.Max(0, group_items[0].QuestionSpacingLines);

            // 题间分隔（拼题号之前）：空白段按配置行数，紧跟上一题（对齐 Java QuestionSpaceSet；
            // 开关条件为间距行数 > 0，对齐 Java spaceSet == 1）
            for (var i = 0; i < group_items.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                AppendQuestion(body, targetMainPart, group_items[i], kind, metadata);
                // Spacing goes only into the paper kind and only between questions. Three
                // questions get two spacing blocks and the last question gets none. With zero
                // lines, the call still trims trailing empty paragraphs.
                if (kind == AssemblyKind.Paper && i < group_items.Count - 1)
                {
                    AppendSpacingParagraphs(body, spacingLines);
                }
            }
        }

        // 节末 sectPr = A4（兜底；各题源文件末尾已自带一份，最终 sectPr 是本卷主页面设置，对齐 Java）
        body.Append(OpenXmlHelpers.CreateA4SectionProperties());

        // Save writes the main part before the using declaration disposes the package at the end
        // of the method.
        targetMainPart.Document.Save();
    }

    /// <summary>按拼装类型追加单题块（对齐 Java 的 getBody* / addMetadataBlock 分支）。</summary>
    private void AppendQuestion(
        Body body,
        MainDocumentPart targetMainPart,
        PaperQuestionItem item,
        AssemblyKind kind,
        IReadOnlyDictionary<long, QuestionMetadataDto>? metadata)
    {
        switch (kind)
        {
            case AssemblyKind.Paper:
                // 试卷卷：题型分区取 question.docx 安静题面，
                // "N. " 拼题号前缀定本卷题号（getBodyPaper 对齐）
                AppendSourceBody(body, targetMainPart, item, QuestionFileKind.Question,
                    $"{item.GlobalNumber}. ");
                break;
            case AssemblyKind.Answer:
                // 答案卷：题型分区取 answer.docx，"N. 【答案】" 引导（getBodyAnswer 对齐）
                AppendSourceBody(body, targetMainPart, item, QuestionFileKind.Answer,
                    $"{item.GlobalNumber}. 【答案】");
                break;
            case AssemblyKind.Comment:
                // 讲评卷单题块（getBodyComment 对齐）：question.docx +
                // 【答案】answer.docx 块 + 信息块（编号·难度·使用次数·考点）。
                // 源始终是 OSS docx。
                AppendSourceBody(body, targetMainPart, item, QuestionFileKind.Question,
                    $"{item.GlobalNumber}. ");
                // Trailing empty paragraphs from question.docx are cut here, so the 【答案】 block
                // starts right after the last non-empty element of the question.
                RemoveTrailingEmptyParagraphs(body);
                AppendSourceBody(body, targetMainPart, item, QuestionFileKind.Answer,
                    "【答案】");
                AppendMetadataBlock(body, item, metadata);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, "未知的拼装类型");
        }
    }

    /// <summary>
    /// 讲评卷信息块追加（addMetadataBlock 对齐）：元信息从本轮查询结果取（不读文件），
    /// 格式 `【题目编号】xxx    【难度】数值    【使用次数】n` + `【考点】xxx`。
    /// 查不到该题元信息（含查询失败降级的空字典）→ 记录警告并跳过信息块，不阻断。
    /// </summary>
    private void AppendMetadataBlock(
        Body body,
        PaperQuestionItem item,
        IReadOnlyDictionary<long, QuestionMetadataDto>? metadata)
    {
        // Only the comment kind reaches this method with a dictionary. A question id missing from
        // it, for example after the query fell back to an empty result, skips both info lines and
        // the blank paragraph that follows them.
        if (metadata == null || !metadata.TryGetValue(item.TestQuestionId, out var meta))
        {
            _logger.LogWarning("讲评卷题目 {Id} 的元信息缺失，跳过题目信息块", item.TestQuestionId);
            return;
        }

        // Trims the answer block's trailing empty paragraphs so the info lines come directly after
        // it.
        RemoveTrailingEmptyParagraphs(body);
        // "0.#" keeps at most one decimal: 0.62 prints as "0.6" and 3 prints as "3".
        var difficulty = meta.DifficultyValue.ToString("0.#"); // 去除多余小数位
        var infoLine = $"【题目编号】{meta.QuestionNo ?? string.Empty}    【难度】{difficulty}    【使用次数】{meta.UseTimes}";
        var pointLine = $"【考点】{meta.TestPointText}";
        body.Append(OpenXmlHelpers.CreateBodyParagraph(infoLine, "0"));
        body.Append(OpenXmlHelpers.CreateBodyParagraph(pointLine, "0"));

        // 题目间空行（addEmptyParagraph 对齐，Java 写死 spaceSet=1）
        body.Append(new Paragraph());
    }

    /// <summary>
    /// 题间分隔：空白段辅助，对齐 Java QuestionSpaceSet。
    /// 间距行数 = question_type.question_spacing（0-6，配置域决定）：
    /// 开关条件 >0（对齐 Java spaceSet == 1）；空白段条数 = 配置值（不再写死）。
    /// 空白段紧跟上一题（先裁掉 Word 段间尾随空行）。
    /// </summary>
    private static void AppendSpacingParagraphs(Body body, int spacingLines)
    {
        RemoveTrailingEmptyParagraphs(body);    // 紧跟上一题（对齐 Java QuestionSpaceSet）
        // spacingLines is already clamped to at least zero by the caller, so zero appends nothing
        // after the trim.
        for (var i = 0; i < spacingLines; i++)
        {
            body.Append(new Paragraph());
        }
    }

    /// <summary>
    /// 裁掉 body 末尾连续的空段落（无文本、无图片/对象/表格等内容）。
    /// 用于两类场景：
    /// ① 讲评卷的题号「题目：」与 answer.docx 块之间（Java 两行无空格首尾衔接）；
    /// ② 题间分隔之前（对齐 Java QuestionSpaceSet）：拼题号前紧跟上一题。
    /// 只在当前 body 末尾操作（刚 Clone 进来的题目素材块 / 分隔空白段），不伤害源文件与已拼内容。
    /// </summary>
    private static void RemoveTrailingEmptyParagraphs(Body body)
    {
        // The list snapshot lets Remove run during the backward walk without changing the sequence
        // being walked. For a body ending in [text paragraph, empty, empty], the two empties are
        // removed and the walk stops at the text.
        var children = body.Elements().ToList();
        for (var i = children.Count - 1; i >= 0; i--)
        {
            // The walk also stops at the first non-paragraph, such as a table, so empty paragraphs
            // above a trailing table are kept.
            if (children[i] is not Paragraph para || !IsEmptyParagraph(para))
            {
                break;
            }
            para.Remove();
        }
    }

    /// <summary>
    /// 判空段落：无文本且无图片/对象等内容（带图题目段不能误裁，Java 对齐：只裁无任何内容的段）。
    /// </summary>
    private static bool IsEmptyParagraph(Paragraph paragraph)
    {
        // Whitespace-only text counts as empty, so a paragraph holding only spaces is trimmed
        // unless it contains a drawing, picture or embedded object.
        if (!string.IsNullOrWhiteSpace(paragraph.InnerText))
        {
            return false;
        }
        return !paragraph.Descendants<Drawing>().Any()
            && !paragraph.Descendants<Picture>().Any()
            && !paragraph.Descendants<EmbeddedObject>().Any();
    }

    /// <summary>
    /// 追加题目<b>源 docx</b> body 内容到目标 body，前缀加在首段（对齐 Java getBodyPaper /
    /// getBodyAnswer / getBodyComment：拼卷直接用 OSS 原件——题目用 question.docx 的
    /// 安静题面（题型分区），讲评卷对齐 getBodyComment）。
    /// 源 docx：过滤 sectPr（节边界）+ 媒体迁移 + 克隆追加；缺失/异常/非 docx
    /// （.doc 未迁移）降级为占位文本，不阻断拼卷。
    /// </summary>
    private void AppendSourceBody(
        Body targetBody,
        MainDocumentPart targetMainPart,
        PaperQuestionItem item,
        QuestionFileKind sourceKind,
        string prefix)
    {
        var sourcePath = _auditHtmlService.GetSourceFilePath(
            item.TestQuestionId,
            sourceKind,
            baseDirectory: null);
        if (sourcePath is null)
        {
            _logger.LogWarning("题目 {Id} 的{Kind}源文件缺失，拼装降级为占位文本",
                item.TestQuestionId, sourceKind);
            // The placeholder has no GlobalNumber prefix, so that question's number does not
            // appear in the output.
            targetBody.Append(OpenXmlHelpers.CreateBodyParagraph($"（{SourceKindName(sourceKind)}文件缺失）"));
            return;
        }
        // The check looks only at the path's extension and does not inspect the file's contents.
        if (!sourcePath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
        {
            // .doc（OLE 二进制）未迁移（COM 层已删除）——降级为占位文本，不阻断拼卷
            _logger.LogWarning("题目 {Id} 的{Kind}源为 .doc（未迁移），拼装降级为占位文本",
                item.TestQuestionId, sourceKind);
            targetBody.Append(OpenXmlHelpers.CreateBodyParagraph($"（{SourceKindName(sourceKind)}文件缺失）"));
            return;
        }

        try
        {
            // The source is opened read-only. Failures from opening, from missing parts or from
            // media migration all fall into the catch below and become a placeholder.
            using var sourceDoc = WordprocessingDocument.Open(sourcePath, isEditable: false);
            var sourceMainPart = sourceDoc.MainDocumentPart
                ?? throw new InvalidOperationException("源文档缺少主文档部件");
            var sourceBody = sourceMainPart.Document.Body
                ?? throw new InvalidOperationException("源文档缺少 Body");

            // 克隆节点（过滤 SectionProperties：源文件自带 sectPr 是节边界，逐题拼入会
            // 变成节断点；各源文件末尾的 sectPr 由下游统一处理）
            var cloned = sourceBody.Elements()
                .Where(e => e is not SectionProperties)
                .Select(e => e.CloneNode(true))
                .ToList();

            // This case covers a source whose body held nothing but its SectionProperties.
            if (cloned.Count == 0)
            {
                targetBody.Append(OpenXmlHelpers.CreateBodyParagraph($"（{SourceKindName(sourceKind)}内容为空）"));
                return;
            }

            // 媒体迁移：克隆节点来自题目独立源文件，内嵌 rId 在目标包不存在
            // 必须迁移：复制图片数据到目标包并改写 blip rId，否则 Word 提示文件损坏（ExternalRelationship 缺失）
            DocxMediaMigrator.MigrateMedia(cloned, sourceMainPart, targetMainPart, _logger);

            // 前缀加在首段（对齐 Java getBodyPaper 的 cmd.replaceText(0, "N. ") 语义）
            if (cloned[0] is Paragraph firstPara)
            {
                // The prefix run is inserted before the existing runs in SimSun. For GlobalNumber
                // 7 in the answer kind, the paragraph starts with "7. 【答案】".
                OpenXmlHelpers.PrependRun(
                    firstPara,
                    OpenXmlHelpers.CreateRun(prefix, OpenXmlHelpers.SimSun()));
            }
            else
            {
                // 首节点非段落（极少见）：前缀单独成段
                targetBody.Append(OpenXmlHelpers.CreateBodyParagraph(prefix));
            }

            // The clones are appended after migration and prefixing, so the target receives the
            // rewritten image references and the numbered first paragraph.
            foreach (var node in cloned)
            {
                targetBody.Append(node);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "题目 {Id} 的{Kind}源文件拼装失败，降级为占位文本",
                item.TestQuestionId, sourceKind);
            targetBody.Append(OpenXmlHelpers.CreateBodyParagraph($"（{SourceKindName(sourceKind)}文件读取失败）"));
        }
    }

    /// <summary>源类型的占位/警告文案名（内部枚举，不参与 Java 字符串契约）。</summary>
    private static string SourceKindName(QuestionFileKind kind) => kind switch
    {
        QuestionFileKind.Question => "题目",
        QuestionFileKind.Answer => "答案",
        _ => "题目"
    };
}
