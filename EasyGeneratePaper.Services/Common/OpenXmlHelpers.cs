/*
 * Builds OpenXML Wordprocessing runs and paragraphs with fixed fonts, sizes and spacing. The three
 * font presets all go through CreateRunProperties, which sets Times New Roman for Latin text and a
 * chosen East Asian font. CreateRun deep-clones whatever properties it is given, so one preset
 * instance can be reused across many runs. Each paragraph builder pairs a spacing-after setting
 * with a single run. PrependRun, together with the number and answer-marker runs, lets callers put
 * a prefix in front of existing paragraph content. NumberToChinese and the A4 section builder are
 * standalone helpers.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace EasyGeneratePaper.Services.Common;

/// <summary>OpenXML 段落/字体构造工具。</summary>
internal static class OpenXmlHelpers
{
    /// <summary>题干默认字号 12pt（半磅）。</summary>
    private const string XiaoSi = "24";

    /// <summary>分类标题默认字号 14pt（半磅）。</summary>
    private const string SiHao = "28";

    /// <summary>段落默认后间距 6pt。</summary>
    private const string ParagraphAfter = "120";

    /// <summary>标题字体：中文黑体加粗、英文/数字 Times New Roman、12pt。</summary>
    public static RunProperties SimHeiBold() => CreateRunProperties("SimHei", bold: true, fontSize: XiaoSi);

    /// <summary>题干字体：中文宋体、英文/数字 Times New Roman、12pt。</summary>
    public static RunProperties SimSun() => CreateRunProperties("SimSun", bold: false, fontSize: XiaoSi);

    /// <summary>标题字体：14pt 宋体加粗。</summary>
    public static RunProperties SimSunBoldFour() => CreateRunProperties("SimSun", bold: true, fontSize: SiHao);

    /// <summary>
    /// Sizes are strings in half-points, so "24" means 12pt and "28" means 14pt. The complex-script
    /// size gets the same value so that script runs render at matching size.
    /// </summary>
    private static RunProperties CreateRunProperties(string eastAsiaFont, bool bold, string fontSize)
    {
        var runProperties = new RunProperties(
            new RunFonts
            {
                Ascii = "Times New Roman",
                HighAnsi = "Times New Roman",
                EastAsia = eastAsiaFont
            },
            new FontSize { Val = fontSize },
            new FontSizeComplexScript { Val = fontSize });
        if (bold)
        {
            runProperties.Append(new Bold());
            runProperties.Append(new BoldComplexScript());
        }
        return runProperties;
    }

    public static Run CreateRun(string text, RunProperties rPr)
    {
        // The deep clone is required because an OpenXML element can have only one parent.
        // Appending the same RunProperties instance to a second run would fail.
        var run = new Run(rPr.CloneNode(true));
        // Preserve keeps leading and trailing spaces, such as the trailing space in "3. ", which
        // would otherwise be dropped.
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        return run;
    }

    /// <summary>分类标题段落：SimHei 加粗 12pt，后间距 6pt。</summary>
    public static Paragraph CreateTitleParagraph(string text)
    {
        var paragraph = new Paragraph();
        paragraph.Append(new ParagraphProperties(
            new SpacingBetweenLines { After = ParagraphAfter }));
        paragraph.Append(CreateRun(text, SimHeiBold()));
        return paragraph;
    }

    /// <summary>内容段落：SimSun 12pt，可指定后间距。</summary>
    public static Paragraph CreateBodyParagraph(string text, string spacingAfter = ParagraphAfter)
    {
        var paragraph = new Paragraph();
        paragraph.Append(new ParagraphProperties(
            new SpacingBetweenLines { After = spacingAfter }));
        paragraph.Append(CreateRun(text, SimSun()));
        return paragraph;
    }

    /// <summary>试卷标题段落：居中、14pt 宋体加粗。</summary>
    public static Paragraph CreatePaperTitleParagraph(string text)
    {
        var paragraph = new Paragraph();
        paragraph.Append(new ParagraphProperties(
            new Justification { Val = JustificationValues.Center },
            new SpacingBetweenLines { After = ParagraphAfter }));
        paragraph.Append(CreateRun(text, SimSunBoldFour()));
        return paragraph;
    }

    /// <summary>在段落开头插入一个 Run。</summary>
    public static void PrependRun(Paragraph paragraph, Run run)
    {
        // ParagraphProperties must stay the first child of a paragraph, so the run is inserted
        // before the first element that is not pPr.
        var first = paragraph.Elements().FirstOrDefault(e => e is not ParagraphProperties);
        if (first is not null)
        {
            paragraph.InsertBefore(run, first);
        }
        else
        {
            // If the paragraph is empty or holds only pPr, appending places the run after any pPr.
            paragraph.Append(run);
        }
    }

    /// <summary>"{题序}. " 格式的 Run，字体与内容一致。</summary>
    public static Run CreateNumberRun(int number) => CreateRun($"{number}. ", SimSun());

    /// <summary>【答案】标记 Run。</summary>
    public static Run CreateAnswerMarkerRun() => CreateRun("【答案】", SimSun());

    /// <summary>数字转中文（覆盖 1-99，其余返回阿拉伯数字）。</summary>
    public static string NumberToChinese(int number)
    {
        // Zero and negative numbers fall back to Arabic digits.
        if (number <= 0)
        {
            return number.ToString();
        }
        if (number < 10)
        {
            // Indexes the digit string directly, so 7 gives 七.
            return "零一二三四五六七八九"[number].ToString();
        }
        if (number < 20)
        {
            // For 10 to 19 the leading 一 is omitted: 10 gives 十 and 15 gives 十五.
            var unit = number % 10 == 0 ? string.Empty : "零一二三四五六七八九"[number % 10].ToString();
            return "十" + unit;
        }
        if (number < 100)
        {
            // For 20 to 99: 42 gives tens 4 and units 2, so 四十二. 30 gives 三十 with no trailing 零.
            var tens = number / 10;
            var units = number % 10;
            return "零一二三四五六七八九"[tens] + "十" + (units == 0 ? string.Empty : "零一二三四五六七八九"[units].ToString());
        }
        // 100 and above are returned as Arabic digits.
        return number.ToString();
    }

    /// <summary>A4 页面设置，页边距 25.4mm 等效。</summary>
    public static SectionProperties CreateA4SectionProperties() => new(
        new PageSize { Width = 11906U, Height = 16838U },
        new PageMargin { Top = 1440, Right = 1440U, Bottom = 1440, Left = 1440U, Header = 720U, Footer = 720U, Gutter = 0U }
    );
}
