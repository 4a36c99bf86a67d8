/*
 * Turns a Markdown file into a .docx in which LaTeX becomes Word math objects and remote images
 * become embedded pictures. ConvertAsync runs the pipeline. ExtractImagesAsync and ExtractFormulas
 * each replace content with numbered alphanumeric placeholders whose numbers are positions in a
 * list, and the text then passes through Markdig to HTML and HtmlToOpenXml to paragraphs. Two
 * passes over the resulting runs swap formula placeholders, then image placeholders, for real
 * content, so the lists filled earlier must reach those passes unchanged. Beautify, EnsureSection
 * and FixStyles then handle label styling, fonts, page setup and indentation, while a
 * MarkdownToDocxReport gathers counts and errors throughout.
 */
namespace EasyGeneratePaper.Common.Markdown;

using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using EasyGeneratePaper.Common.Markdown.Latex;
using EasyGeneratePaper.Common.Markdown.Omml;
using HtmlToOpenXml;
using HtmlToOpenXml.IO;
using Markdig;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

/// <summary>
/// Markdown -> Word：
/// 1) 图片下载后替换为占位（QQIMGnnnnQQ）
/// 2) LaTeX 公式替换为纯字母数字占位（QQMATHnnnnQQ），Markdown 不会误处理
/// 3) 预处理 -> Markdig(Advanced) -> HTML
/// 4) HtmlToOpenXml -> Paragraphs
/// 5) 占位符替换为 OMML 公式与内嵌图片，标签加粗着色，统一字体
/// </summary>
public static class MarkdownDocxConverter
{
    // ======================= 公式占位 =======================
    private const string Prefix = "QQMATH";
    /// <summary>
    /// A formula placeholder is Prefix, then the index padded to four digits, then Suffix, so
    /// formula 7 becomes QQMATH0007QQ. Image placeholders reuse Suffix after their own QQIMG
    /// prefix.
    /// </summary>
    private const string Suffix = "QQ";

    // 图片尺寸换算：1 像素 = 9525 EMU；宽度上限约为正文区宽度
    private const long MaxImageWidthEmu = 5759450L;
    /// <summary>
    /// Each pixel is 9525 EMU. The width cap above equals the A4 page width of 11906 twips minus
    /// two 1418-twip margins, which is 9070 twips, times 635 EMU per twip.
    /// </summary>
    private const long EmuPerPixel = 9525L;

    /// <summary>
    /// Both alternatives are lazy, so "$$a$$ x $$b$$" yields two block formulas rather than one. An
    /// inline formula ends at the next dollar sign and cannot cross a line break.
    /// </summary>
    private static readonly Regex MathRegex = new(@"\$\$(?<block>[\s\S]+?)\$\$|\$(?<inline>[^$\r\n]+?)\$", RegexOptions.Compiled);

    /// <summary>
    /// This accepts any number of digits, unlike PlaceholderPattern. It is used both to split run
    /// text and to read back the index into the formulas list.
    /// </summary>
    private static readonly Regex PlaceholderRegex = new(@"QQMATH(?<i>\d+)QQ", RegexOptions.Compiled);

    /// <summary>
    /// 公式开头的「【题目】/【解析】」等标签。
    /// </summary>
    private static readonly Regex LabelInMathRegex = new(@"^\s*【(?<t>题目|答案|解析|点评|分析|解答|详解|考点|详解|思路)】\s*", RegexOptions.Compiled);

    // 段落开头的标签（【解析】 或 解析：）
    private static readonly Regex LabelHeadRegex = new(@"^【?(?<k>题目|答案|解析|点评|分析|解答|详解|考点|思路)】?\s*[:：]\s*|^【(?<k2>题目|答案|解析|点评|分析|解答|详解|考点|思路)】\s*", RegexOptions.Compiled);

    // CT_RPr / CT_PPr 是顺序敏感的 XSD 复合类型，Word 按 schema 顺序解析。
    // 下面两个数组是 WordprocessingML 规定的子元素顺序，InsertOrdered() 按此插入。
    private static readonly string[] RPrOrder =
    {
        "rStyle", "rFonts", "b", "bCs", "i", "iCs", "caps", "smallCaps", "strike", "dstrike",
        "outline", "shadow", "emboss", "imprint", "noProof", "snapToGrid", "vanish", "webHidden",
        "color", "spacing", "w", "kern", "position", "sz", "szCs", "highlight", "u", "effect",
        "bdr", "shd", "fitText", "vertAlign", "rtl", "cs", "em", "lang", "eastAsianLayout",
        "specVanish", "oMath"
    };

    private static readonly string[] PPrOrder =
    {
        "pStyle", "keepNext", "keepLines", "pageBreakBefore", "framePr", "widowControl", "numPr",
        "suppressLineNumbers", "pBdr", "shd", "tabs", "suppressAutoHyphens", "kinsoku", "wordWrap",
        "overflowPunct", "topLinePunct", "autoSpaceDE", "autoSpaceDN", "bidi", "adjustRightInd",
        "snapToGrid", "spacing", "ind", "contextualSpacing", "mirrorIndents", "suppressOverlap",
        "jc", "textDirection", "textAlignment", "textboxTightWrap", "outlineLvl", "divId",
        "cnfStyle", "rPr", "sectPr", "pPrChange"
    };

    #region 图片

    // 匹配两种图片语法：标准 Markdown ![alt](url "title") 与 HTML <img src="...">
    private static readonly Regex ImgTagRegex = new(
        @"(?<md>!\[[^\]]*\]\(\s*<?(?<mdUrl>[^)\s]+)>?[^\n)]*\))|(?<html><img\b[^>]*\ssrc\s*=\s*[""']?(?<htmlUrl>[^""'\s>]+)[""']?[^>]*>)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 已下载图片的占位符：QQIMG0001QQ
    private static readonly Regex ImgPlaceholderRegex = new(@"QQIMG(?<i>\d{4})QQ", RegexOptions.Compiled);

    // 图片下载，超时 30 秒
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>统计 Markdown 中的图片引用数。</summary>
    public static int CountImages(string md) => ImgTagRegex.Matches(md).Count;

    /// <summary>
    /// 把 http/https 图片下载到 images，原位置替换为 QQIMGnnnnQQ 占位；
    /// data URI 原样保留，无法下载的替换为行内提示。
    /// </summary>
    public static async Task<string> ExtractImagesAsync(string md, List<(byte[] bytes, string mime)> images, MarkdownToDocxReport? report = null, CancellationToken ct = default)
    {
        // Text between matches is copied using the last cursor, and each image match is replaced.
        // A downloaded image is appended to images, and its placeholder carries its list position,
        // so the third successful download into an empty list becomes QQIMG0002QQ. If the list
        // already holds items, numbering continues from its Count. Data URIs are kept verbatim.
        // Unusable addresses and failed downloads become inline HTML spans instead. report may be
        // null, in which case nothing is logged.
        StringBuilder sb = new(md.Length);
        var last = 0;
        foreach (Match m in ImgTagRegex.Matches(md))
        {
            // Cancellation is checked once per image, before any work on it; the download itself
            // also receives ct.
            ct.ThrowIfCancellationRequested();
            sb.Append(md, last, m.Index - last);
            last = m.Index + m.Length;

            var isMd = m.Groups["md"].Success;
            var url = isMd ? m.Groups["mdUrl"].Value : m.Groups["htmlUrl"].Value;

            // 只下载绝对 URL（http/https）；相对路径 / 本地路径无法下载，替换为行内提示。
            if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) { sb.Append(m.Value); continue; }
            // Anything that does not parse as an absolute http or https URI lands here, for
            // example "img/a.png".
            if (!IsDownloadableUrl(url))
            {
                if (report is not null)
                {
                    var msg = url + " -> 非可下载地址（相对路径或本地路径），已跳过";
                    report.ImageErrors.Add(msg);
                    report.FirstImageError ??= msg;
                }
                sb.Append("<span style=\"color:#999\">[图片地址无效]</span>");
                continue;
            }

            try
            {
                // Any exception from the fetch lands in the catch below, including the one
                // EnsureSuccessStatusCode throws for a non-success status, so one bad image does
                // not stop the rest.
                var bytes = await FetchImageBytesAsync(url, ct).ConfigureAwait(false);
                // Headers that are not recognised fall back to image/jpeg, which
                // CreateImageDrawing also maps to a JPEG part.
                var mime = DetectImageMime(bytes) ?? "image/jpeg";
                var i = images.Count;
                images.Add((bytes, mime));
                sb.Append("QQIMG").Append(i.ToString("D4")).Append(Suffix);
            }
            catch (Exception ex)
            {
                if (report is not null)
                {
                    report.ImageErrors.Add(url + " -> " + ex.Message);
                    report.FirstImageError ??= ex.Message;
                }
                // The error text is HTML-encoded before it goes into the title attribute, so
                // quotes or angle brackets in the message cannot break the span.
                sb.Append("<span style=\"color:red\" title=\"")
                  .Append(WebUtility.HtmlEncode(ex.Message))
                  .Append("\">[图片下载失败]</span>");
            }
        }
        // This appends the tail after the last match; when nothing matched, it copies the whole
        // input.
        sb.Append(md, last, md.Length - last);
        return sb.ToString();
    }

    /// <summary>
    /// A relative path fails TryCreate with UriKind.Absolute, and absolute URIs with other schemes
    /// fail the scheme test.
    /// </summary>
    private static bool IsDownloadableUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// ExtractImagesAsync and the HtmlToOpenXml fetcher below both use this. It sends a
    /// browser-style User-Agent on the shared client and throws on a non-success status, leaving
    /// callers to decide how to report the failure.
    /// </summary>
    private static async Task<byte[]> FetchImageBytesAsync(string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.ParseAdd("Mozilla/5.0");
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>按文件头识别图片类型，无法识别返回 null。</summary>
    private static string? DetectImageMime(byte[] b)
    {
        // Each check first confirms there are enough bytes, so short or empty arrays fall through
        // to null instead of indexing out of range. The first signature that matches wins.
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        if (b.Length >= 4 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
        if (b.Length >= 4 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return "image/gif";
        if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
            && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
        return null;
    }

    #endregion

    // Markdig 会把行首 "A." / "1." 识别为有序列表标记，导致整行被吞入 <ol>，丢失标记。
    // 仅转义后跟空白的标记点号，不改动 "3.14" 这类小数。
    #region 列表标记与公式

    private static readonly Regex ListMarkerRegex = new(
        @"(?m)^(\s*)([A-Fa-f]|\d{1,2})\.(?=\s)", RegexOptions.Compiled);

    /// <summary>
    /// The dot is escaped so Markdig keeps the marker as text: "A. 2" becomes "A\. 2" and "12. x"
    /// becomes "12\. x". "3.14" is left alone because the dot must be followed by whitespace. Only
    /// the letters A to F and one- or two-digit numbers are matched, with any leading indentation
    /// kept by $1.
    /// </summary>
    private static string ProtectListMarkers(string markdown) =>
        ListMarkerRegex.Replace(markdown, "$1$2\\.");

    /// <summary>
    /// 抽出 $$…$$（块级）与 $…$（行内）公式，替换为 QQMATHnnnnQQ 占位；
    /// 公式开头的【标签】移到占位符之前，作为普通文本保留。
    /// </summary>
    public static string ExtractFormulas(string md, List<(string latex, bool block)> formulas) =>
        MathRegex.Replace(md, m =>
        {
            // For example, "$$【解析】 x^2 $$" stores ("x^2", true) and returns "【解析】QQMATH0000QQ".
            // The label stays as ordinary text for Beautify to style. The list's Count at the
            // moment of the call becomes the index, so the list must not be reordered before
            // replacement.
            var block = m.Groups["block"].Success;
            var latex = block ? m.Groups["block"].Value : m.Groups["inline"].Value;
            var tagMatch = LabelInMathRegex.Match(latex);
            var labelPrefix = "";
            if (tagMatch.Success)
            {
                labelPrefix = tagMatch.Value.Trim();
                latex = latex[tagMatch.Length..];
            }

            // 占位符必须是纯字母数字，避免被 Markdig 转义
            var idx = formulas.Count;
            formulas.Add((latex.Trim(), block));
            return labelPrefix + Prefix + idx.ToString("D4") + Suffix;
        });

    #endregion

    /// <summary>
    /// 公式占位符格式（正则形式）。
    /// </summary>
    public static string PlaceholderPattern => "QQMATH(\\d{4})QQ";

    /// <summary>
    /// Markdown 文件 → docx，并返回转换报告（公式、图片统计与错误）。
    /// LaTeX 公式会变成真正的 OOXML 数学元素（而非纯文本）。
    /// </summary>
    public static async Task<MarkdownToDocxReport> ConvertAsync(string markdownPath, string docxPath, CancellationToken ct = default)
    {
        // Order matters. Images are lifted out before formulas so that dollar signs inside image
        // URLs are not read as formula delimiters. List markers are escaped only after formulas
        // are out, so dots inside LaTeX are not touched.
        var report = new MarkdownToDocxReport();
        var md = File.ReadAllText(markdownPath, Encoding.UTF8);

        // 1) 下载图片 -> 替换为图片占位
        List<(byte[] bytes, string mime)> images = [];
        var withImagePlaceholders = await ExtractImagesAsync(md, images, report, ct).ConfigureAwait(false);
        report.ImagesInlined = images.Count;
        report.ImagesFailed = report.ImageErrors.Count; // data URI 原样保留，不算失败

        // 2) 公式 -> 公式占位
        List<(string latex, bool block)> formulas = [];
        var withMathPlaceholders = ExtractFormulas(withImagePlaceholders, formulas);
        // MathTotal counts every extracted formula; MathOk and MathFailed are filled in later,
        // during replacement.
        report.MathTotal = formulas.Count;

        // 3) 防止 Markdig 把 "A." / "1." 识别为有序列表
        var protectedMd = ProtectListMarkers(withMathPlaceholders);

        // 4) Markdown -> HTML（启用高级扩展：表格等）
        var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
        var html = Markdig.Markdown.ToHtml(protectedMd, pipeline);

        // 5) HTML -> OpenXML
        using WordprocessingDocument doc = WordprocessingDocument.Create(docxPath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());

        // styles.xml：Normal 宋体 + Times New Roman、小四（24 半磅）、行距 320（自动）、段后 120。
        var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
        stylesPart.Styles = BuildStyles();
        stylesPart.Styles.Save();

        // Resources that HtmlToOpenXml requests through this object come back as null on failure
        // instead of an exception.
        var converter = new HtmlConverter(mainPart, new BaiduBosWebRequest());
        var parsed = await converter.ParseAsync(html, ct).ConfigureAwait(false);
        var elements = parsed.ToList();

        Body body = mainPart.Document.Body!;
        foreach (var e in elements)
        {
            // Only parentless elements are appended. An element the converter already attached
            // elsewhere stays where it is, because an OpenXML element cannot have two parents.
            if (e.Parent is null)
            {
                body.Append(e);
            }
        }

        // 6) 占位符 -> OMML / 图片，失败降级为文本
        foreach (Run run in body.Descendants<Run>().ToList())
        {
            // The run list is snapshotted with ToList because this call inserts new runs and
            // removes the original, which a live Descendants enumeration would not survive.
            ReplacePlaceholderInRun(run, formulas, report);
        }
        // 公式替换会拆出新的 Run，图片占位须在拆分后的 Run 上替换
        foreach (Run run in body.Descendants<Run>().ToList())
        {
            // The list is rebuilt after the formula pass, so it includes the clone runs that pass
            // created.
            ReplaceImagePlaceholderInRun(run, mainPart, images, report);
        }

        // 7) 美化：标签加粗着色 + 段落间距 + 统一字体
        Beautify(body, report);

        // 8) 补页面设置（A4）
        EnsureSection(body);

        // ----------- HtmlToOpenXml 兼容性修复 -----------
        FixStyles(doc);
        // FixStyles already saved the styles part, so only the main part is saved here. The using
        // declaration disposes doc when the method returns, which closes the package.
        mainPart.Document.Save();
        return report;
    }

    /// <summary>
    /// The run's first Text is split at each formula placeholder, and the pieces are inserted
    /// before the run in order; then the run is removed. Plain pieces become clones that keep the
    /// run's formatting. For example, "x=QQMATH0001QQ." yields a clone with "x=", a math element,
    /// then a clone with ".". Runs with no Text, no prefix or no parent are left untouched.
    /// </summary>
    private static void ReplacePlaceholderInRun(Run run, List<(string latex, bool block)> formulas, MarkdownToDocxReport report)
    {
        var text = run.GetFirstChild<Text>();
        if (text is null) return;
        var txt = text.Text;
        if (!txt.Contains(Prefix, StringComparison.Ordinal)) return;

        var parent = run.Parent;
        if (parent is null) return;

        // 同一 Text 内可能有多个占位符，逐段切分还原
        foreach (var piece in SplitKeepDelimiters(txt, PlaceholderRegex))
        {
            var pm = PlaceholderRegex.Match(piece);
            if (pm.Success)
            {
                // The group holds only digits. An index outside the formulas list produces no
                // output for that piece.
                var i = int.Parse(pm.Groups["i"].Value);
                if (i >= 0 && i < formulas.Count)
                {
                    var (latex, block) = formulas[i];
                    try
                    {
                        // Parsing and OMML building share one try block, so an exception from
                        // either counts as MathFailed and inserts the raw LaTeX as a plain
                        // unformatted run. Only the first ten failures are kept as samples.
                        // Unknown commands are recorded without duplicates before building starts.
                        var nodes = new LatexParser(latex).Parse();
                        foreach (var u in CollectUnknown(nodes))
                        {
                            if (!report.UnknownCommands.Contains(u)) report.UnknownCommands.Add(u);
                        }

                        OpenXmlElement math = block ? OmmlBuilder.BuildBlock(nodes) : OmmlBuilder.BuildInline(nodes);
                        parent.InsertBefore(math, run);
                        report.MathOk++;
                        // 块级公式所在段落居中
                        if (block && parent is Paragraph centeredMathParagraph) Center(centeredMathParagraph);
                    }
                    catch (Exception ex)
                    {
                        report.MathFailed++;
                        if (report.FailedSamples.Count < 10) report.FailedSamples.Add($"[{i}] {latex}  ->  {ex.Message}");
                        parent.InsertBefore(new Run(new Text(latex) { Space = SpaceProcessingModeValues.Preserve }), run);
                    }
                }
            }
            else if (piece.Length > 0)
            {
                Run plain = (Run)run.CloneNode(true);
                plain.RemoveAllChildren<Text>();
                plain.Append(new Text(piece) { Space = SpaceProcessingModeValues.Preserve });
                parent.InsertBefore(plain, run);
            }
        }

        parent.RemoveChild(run);
    }

    /// <summary>按正则切分，保留分隔符。</summary>
    private static IEnumerable<string> SplitKeepDelimiters(string s, Regex regex)
    {
        // For example, "aQQMATH0001QQb" yields "a", "QQMATH0001QQ", "b". Empty gaps between
        // adjacent matches are not yielded, a string with no match yields itself once, and an
        // empty string yields nothing.
        var pos = 0;
        foreach (Match m in regex.Matches(s))
        {
            if (m.Index > pos) yield return s[pos..m.Index];
            yield return m.Value;
            pos = m.Index + m.Length;
        }
        if (pos < s.Length) yield return s[pos..];
    }

    /// <summary>
    /// The node tree is walked depth first. Every name in Text or Literal nodes that matches the
    /// ¿name? pattern is yielded with a leading backslash, so "¿foo?" reports "\foo". Node types
    /// not listed in the switch contribute nothing, and the caller removes duplicates.
    /// </summary>
    private static IEnumerable<string> CollectUnknown(List<MathNode> nodes)
    {
        foreach (MathNode n in nodes)
        {
            switch (n)
            {
                case TextNode t:
                    foreach (Match m in Regex.Matches(t.Text, @"¿([a-zA-Z]+)\?")) yield return "\\" + m.Groups[1].Value;
                    break;
                case LiteralNode l:
                    foreach (Match m in Regex.Matches(l.Text, @"¿([a-zA-Z]+)\?")) yield return "\\" + m.Groups[1].Value;
                    break;
                case FractionNode f:
                    foreach (var u in CollectUnknown(f.Numerator)) yield return u;
                    foreach (var u in CollectUnknown(f.Denominator)) yield return u;
                    break;
                case RadicalNode r:
                    if (r.Degree is not null) foreach (var u in CollectUnknown(r.Degree)) yield return u;
                    foreach (var u in CollectUnknown(r.Radicand)) yield return u;
                    break;
                case ScriptNode s:
                    foreach (var u in CollectUnknown(s.Base)) yield return u;
                    if (s.Sub is not null) foreach (var u in CollectUnknown(s.Sub)) yield return u;
                    if (s.Sup is not null) foreach (var u in CollectUnknown(s.Sup)) yield return u;
                    break;
                case DelimiterNode d:
                    foreach (var u in CollectUnknown(d.Content)) yield return u;
                    break;
                case EquationArrayNode e:
                    foreach (var row in e.Rows) foreach (var u in CollectUnknown(row)) yield return u;
                    break;
                case OverArrowNode o:
                    foreach (var u in CollectUnknown(o.Content)) yield return u;
                    break;
                case OverlineNode ol:
                    foreach (var u in CollectUnknown(ol.Content)) yield return u;
                    break;
            }
        }
    }

    private static void Center(Paragraph p)
    {
        // When the paragraph has no properties, they are inserted as its first child, where the
        // schema expects them. An existing justification is kept, so a paragraph already aligned
        // another way is not re-centred.
        var pp = p.GetFirstChild<ParagraphProperties>() ?? p.InsertAt(new ParagraphProperties(), 0);
        EnsureJustification(pp, JustificationValues.Center);
    }

    /// <summary>
    /// 为标签段落着色加粗并设置间距，未指定字体的 Run 统一补宋体 + Times New Roman。
    /// </summary>
    private static void Beautify(Body body, MarkdownToDocxReport report)
    {
        // Descendants also reaches nested paragraphs, such as those in table cells, so both the
        // count and the label pass include them.
        var paragraphs = body.Descendants<Paragraph>().ToList();
        report.Paragraphs = paragraphs.Count;

        foreach (var p in paragraphs)
        {
            var text = p.InnerText?.Trim() ?? "";
            if (text.Length == 0) continue;
            // For "解析：abc", the first alternative matches "解析：" with k set to 解析. For "【答案】B", the
            // second alternative matches "【答案】" with k2 set to 答案. The trimmed match is the exact
            // tag LabelRun looks for at the start of a run.
            if (LabelHeadRegex.IsMatch(text))
            {
                var m = LabelHeadRegex.Match(text);
                var key = m.Groups["k"].Success ? m.Groups["k"].Value : m.Groups["k2"].Value;
                // Keys missing from StyleOf's switch, such as 考点, fall through to colour 1F3864
                // with 80 before. Only 题目 gets the larger 280.
                var (color, before) = StyleOf(key);
                var tag = m.Value.Trim();
                LabelRun(p, tag, color); // 标签：黑体 + 加粗 + 彩色
                // 标签段落：段前按标签类型，段后 60，行距 320
                var pPr = p.GetFirstChild<ParagraphProperties>() ?? p.InsertAt(new ParagraphProperties(), 0);
                EnsureSpacing(pPr);
                var sb = pPr.GetFirstChild<SpacingBetweenLines>()!;
                sb.Before ??= before;
                sb.After ??= "60";
                if (sb.Line is null)
                {
                    sb.Line = "320";
                    sb.LineRule = LineSpacingRuleValues.Auto;
                }
            }
        }

        // 未指定字体的 Run 补宋体 + Times New Roman
        foreach (var run in body.Descendants<Run>())
        {
            // This runs after LabelRun, and EnsureFonts only fills missing attributes, so tags
            // already set to 黑体 stay 黑体 while every other run gets 宋体 and Times New Roman.
            var rPr = run.RunProperties ?? (run.RunProperties = new RunProperties());
            EnsureFonts(rPr, "宋体", "Times New Roman");
        }
    }

    /// <summary>将标签文本拆出独立 Run，该标签加粗 + 指定颜色（不改动该段其它内容）。</summary>
    private static void LabelRun(Paragraph p, string tag, string color)
    {
        // Only the first run whose text begins with the tag is changed. A tag split across several
        // runs matches none of them, leaving the text unstyled although Beautify still applies
        // spacing. For example, a run "【题目】求x" becomes a styled "【题目】" run followed by a "求x"
        // clone with the original formatting. The break also ends enumeration before the inserted
        // clone is visited.
        foreach (Run run in p.Descendants<Run>())
        {
            var text = run.GetFirstChild<Text>();
            if (text is null) continue;
            if (!text.Text.StartsWith(tag, StringComparison.Ordinal)) continue;

            var rest = text.Text[tag.Length..];
            if (rest.Length > 0) // 把「【题目】」后的正文拆出去（同一 Run 内常见）
            {
                Run restRun = (Run)run.CloneNode(true);
                restRun.RemoveAllChildren<Text>();
                restRun.Append(new Text(rest) { Space = SpaceProcessingModeValues.Preserve });
                run.Parent!.InsertAfter(restRun, run);
            }

            text.Text = tag;
            var rPr = run.RunProperties ?? (run.RunProperties = new RunProperties());
            EnsureFonts(rPr, "黑体", "Times New Roman");
            EnsureBold(rPr);
            EnsureColor(rPr, color);
            break;
        }
    }

    /// <summary>标签颜色与段前间距。</summary>
    private static (string color, string before) StyleOf(string key) => key switch
    {
        "题目" => ("1F3864", "280"),
        "答案" => ("C00000", "80"),
        "解析" => ("2E5C3A", "80"),
        "点评" => ("7F6000", "80"),
        "分析" => ("7F6000", "80"),
        "解答" => ("2E5C3A", "80"),
        "详解" => ("2E5C3A", "80"),
        "思路" => ("7F6000", "80"),
        _ => ("1F3864", "80")
    };

    /// <summary>按 schema 顺序把 el 插入 parent。</summary>
    private static void InsertOrdered(OpenXmlCompositeElement parent, OpenXmlElement el, string[] order)
    {
        // el is inserted after the leading children whose schema position is not later than its
        // own. For example, if rPr holds rFonts and sz and receives color (index 18), rFonts
        // (index 1) advances pos to 1 and sz (index 23) stops the scan, so color lands between
        // them. A name missing from order is appended at the end, and the scan also stops at the
        // first unknown child.
        var target = Array.IndexOf(order, el.LocalName);
        if (target < 0)
        {
            parent.Append(el);
            return;
        }

        var pos = 0;
        foreach (var child in parent.ChildElements)
        {
            var idx = Array.IndexOf(order, child.LocalName);
            if (idx < 0 || idx > target) break;
            pos++;
        }
        parent.InsertAt(el, pos);
    }

    /// <summary>
    /// A missing RunFonts is created in schema position. Existing font attributes are never
    /// overwritten.
    /// </summary>
    private static void EnsureFonts(RunProperties rPr, string eastAsia, string ascii)
    {
        var fonts = rPr.GetFirstChild<RunFonts>();
        if (fonts is null)
        {
            fonts = new RunFonts();
            InsertOrdered(rPr, fonts, RPrOrder);
        }
        fonts.EastAsia ??= eastAsia;
        fonts.Ascii ??= ascii;
        fonts.HighAnsi ??= ascii;
    }

    private static void EnsureBold(RunProperties rPr)
    {
        // Nothing happens if a Bold element already exists, even one whose value turns bold off.
        if (rPr.GetFirstChild<Bold>() is null) InsertOrdered(rPr, new Bold(), RPrOrder);
    }

    private static void EnsureColor(RunProperties rPr, string color)
    {
        // An existing colour wins, so a label run that already has a colour keeps it instead of
        // the label colour.
        if (rPr.GetFirstChild<Color>() is null) InsertOrdered(rPr, new Color { Val = color }, RPrOrder);
    }

    private static void EnsureSpacing(ParagraphProperties pPr)
    {
        // Beautify relies on this to guarantee a SpacingBetweenLines child before reading it with
        // the null-forgiving operator.
        if (pPr.GetFirstChild<SpacingBetweenLines>() is null) InsertOrdered(pPr, new SpacingBetweenLines(), PPrOrder);
    }

    private static void EnsureJustification(ParagraphProperties pPr, JustificationValues val)
    {
        if (pPr.GetFirstChild<Justification>() is null) InsertOrdered(pPr, new Justification { Val = val }, PPrOrder);
    }

    // ----------------------------- 图片嵌入（占位 -> OpenXML） -----------------------------

    /// <summary>替换已下载图片的 QQIMGnnnnQQ 占位符为真正的 Word 图片。</summary>
    private static void ReplaceImagePlaceholderInRun(Run run, MainDocumentPart mainPart, List<(byte[] bytes, string mime)> images, MarkdownToDocxReport report)
    {
        // This mirrors ReplacePlaceholderInRun for image placeholders. The run that receives the
        // drawing is a clone emptied of all children, including its run properties. A failed embed
        // inserts a plain notice run and logs the error under the image's index.
        var text = run.GetFirstChild<Text>();
        if (text is null) return;

        var txt = text.Text;
        if (!txt.Contains("QQIMG", StringComparison.Ordinal)) return;

        var parent = run.Parent;
        if (parent is null) return;

        // 同一 Text 内可能有多个占位符
        foreach (var piece in SplitKeepDelimiters(txt, ImgPlaceholderRegex))
        {
            var pm = ImgPlaceholderRegex.Match(piece);
            if (pm.Success)
            {
                // ImgPlaceholderRegex requires exactly four digits, so the parsed index runs from
                // 0 to 9999.
                var i = int.Parse(pm.Groups["i"].Value);
                if (i >= 0 && i < images.Count)
                {
                    try
                    {
                        var drawing = CreateImageDrawing(mainPart, images[i].bytes, images[i].mime, i);
                        Run imgRun = (Run)run.CloneNode(true);
                        imgRun.RemoveAllChildren();
                        imgRun.Append(drawing);
                        parent.InsertBefore(imgRun, run);
                    }
                    catch (Exception ex)
                    {
                        report.ImageErrors.Add($"[#{i}] {ex.Message}");
                        report.FirstImageError ??= ex.Message;
                        parent.InsertBefore(new Run(new Text("[图片嵌入失败]")), run);
                    }
                }
            }
            else if (piece.Length > 0)
            {
                Run plain = (Run)run.CloneNode(true);
                plain.RemoveAllChildren<Text>();
                plain.Append(new Text(piece) { Space = SpaceProcessingModeValues.Preserve });
                parent.InsertBefore(plain, run);
            }
        }

        parent.RemoveChild(run);
    }

    /// <summary>
    /// 把图片写入文档包，并构建引用它的内联 &lt;w:drawing&gt;（wp:inline）。
    /// </summary>
    private static Drawing CreateImageDrawing(MainDocumentPart mainPart, byte[] data, string mime, int idx)
    {
        // MIME strings come from DetectImageMime or its JPEG fallback. WebP has no predefined
        // ImagePartType, so it gets an explicit content type and extension. Each call adds a new
        // image part to the package.
        PartTypeInfo partType = mime switch
        {
            "image/png" => ImagePartType.Png,
            "image/gif" => ImagePartType.Gif,
            "image/webp" => new PartTypeInfo("image/webp", ".webp"),
            _ => ImagePartType.Jpeg
        };
        var imgPart = mainPart.AddImagePart(partType);
        using (MemoryStream ms = new(data))
        {
            imgPart.FeedData(ms);
        }
        // The relationship id ties the Blip below to the image part just written.
        var relId = mainPart.GetIdOfPart(imgPart);

        // 按像素尺寸换算 EMU，超出正文宽度时等比缩小。
        var imageSize = ImageSizeReader.TryRead(data, mime);
        long cx, cy;
        if (imageSize == null || imageSize.Value.Width <= 0 || imageSize.Value.Height <= 0)
        {
            // 未知尺寸时使用默认 12cm × 9cm。
            cx = 4_320_000L;
            cy = 3_240_000L;
        }
        else
        {
            cx = imageSize.Value.Width * EmuPerPixel;
            cy = imageSize.Value.Height * EmuPerPixel;
            if (cx > MaxImageWidthEmu)
            {
                // The height is scaled by the same ratio before cx is capped, multiplying first to
                // keep integer precision. For example, 1000×500 px gives 9,525,000×4,762,500 EMU,
                // then cy = 4,762,500×5,759,450/9,525,000 = 2,879,725 and cx = 5,759,450. Only the
                // width is capped, so tall narrow images keep their full height.
                cy = cy * MaxImageWidthEmu / cx;
                cx = MaxImageWidthEmu;
            }
        }

        // Extent and the picture's Extents carry the same size. DocProperties Id is the list
        // position plus one, so it is never zero. NoChangeAspect locks the ratio when the picture
        // is resized.
        return new Drawing(
            new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.DocProperties { Id = (uint)(idx + 1), Name = $"Picture {idx + 1}" },
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(
                    new A.GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = 0U, Name = $"img{idx + 1}" },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(
                                new A.Blip { Embed = relId },
                                new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = cx, Cy = cy }),
                                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle }))
                    )
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }
                )
            )
            { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });
    }

    /// <summary>未设置页面时补 A4 纸张与页边距。</summary>
    private static void EnsureSection(Body body)
    {
        if (body.GetFirstChild<SectionProperties>() is not null) return;

        // The values are in twips. 11906×16838 is A4, 1440 is one inch top and bottom, and 1418
        // left and right leaves the 9070-twip text width that MaxImageWidthEmu is derived from.
        var sectPr = new SectionProperties(
            new PageSize { Width = 11906U, Height = 16838U },
            new PageMargin { Top = 1440, Right = 1418U, Bottom = 1440, Left = 1418U, Header = 851U, Footer = 992U, Gutter = 0U });
        body.Append(sectPr);
    }

    /// <summary>
    /// 样式中的缩进 start/end 改写为 left/right，兼容不识别前者的 Word 版本。
    /// </summary>
    private static void FixStyles(WordprocessingDocument doc)
    {
        // Every Indentation in the styles part is rewritten. For example, Start=720 with no Left
        // becomes Left=720. If Left is already set, it is kept and Start is simply dropped; End
        // and Right are handled the same way.
        var stylesPart = doc.MainDocumentPart?.StyleDefinitionsPart;
        if (stylesPart?.Styles is null) return;

        foreach (var ind in stylesPart.Styles.Descendants<Indentation>())
        {
            if (ind.Start is not null)
            {
                ind.Left ??= ind.Start.Value;
                ind.Start = null;
            }
            if (ind.End is not null)
            {
                ind.Right ??= ind.End.Value;
                ind.End = null;
            }
        }

        stylesPart.Styles.Save();
    }

    private static Styles BuildStyles()
    {
        // Document defaults and Normal both set Times New Roman for Latin text, 宋体 for East Asian
        // text and size 24 half-points, which is 12 pt. Normal adds 120 twips after each paragraph
        // and auto line spacing of 320, which is 320/240, about 1.33 lines.
        var styles = new Styles();

        var docDefaults = new DocDefaults();
        var rPrDefault = new RunPropertiesDefault();
        rPrDefault.Append(new RunProperties(
            new RunFonts { Ascii = "Times New Roman", HighAnsi = "Times New Roman", EastAsia = "宋体" },
            new FontSize { Val = "24" },
            new FontSizeComplexScript { Val = "24" }));
        docDefaults.Append(rPrDefault);
        docDefaults.Append(new ParagraphPropertiesDefault());
        styles.Append(docDefaults);

        var normal = new Style { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true };
        normal.Append(new StyleName { Val = "Normal" });
        normal.Append(new StyleParagraphProperties(
            new SpacingBetweenLines { After = "120", Line = "320", LineRule = LineSpacingRuleValues.Auto }));
        normal.Append(new StyleRunProperties(
            new RunFonts { Ascii = "Times New Roman", HighAnsi = "Times New Roman", EastAsia = "宋体" },
            new FontSize { Val = "24" },
            new FontSizeComplexScript { Val = "24" }));
        styles.Append(normal);

        return styles;
    }

    /// <summary>HtmlToOpenXml 拉取 http/https 远程资源。</summary>
    internal sealed class BaiduBosWebRequest : IWebRequest
    {
        /// <summary>
        /// This tells HtmlToOpenXml which schemes to route to this fetcher; the check is
        /// case-insensitive, so "HTTPS" also matches.
        /// </summary>
        public bool SupportsProtocol(string protocol) =>
            protocol.Equals("http", StringComparison.OrdinalIgnoreCase)
            || protocol.Equals("https", StringComparison.OrdinalIgnoreCase);

        public async Task<Resource?> FetchAsync(Uri uri, CancellationToken ct)
        {
            // Relative URIs and any failed fetch return null instead of throwing, so the failure
            // is not raised back into ParseAsync. On success, the bytes are wrapped in a new
            // MemoryStream and reported as 200 OK.
            if (uri is null || !uri.IsAbsoluteUri) return null;

            try
            {
                var data = await FetchImageBytesAsync(uri.AbsoluteUri, ct).ConfigureAwait(false);
                return new Resource { StatusCode = HttpStatusCode.OK, Content = new MemoryStream(data) };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
