using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Math;
using EasyGeneratePaper.Common.Markdown.Latex;

namespace EasyGeneratePaper.Common.Markdown.Omml;

/// <summary>
/// 把 LatexParser 产出的 MathNode AST 转换成 Open XML SDK 的数学元素树（OMML）。
/// 输出的 OMML 可直接嵌入 Word 文档的段落里，Word / WPS 会把它渲染为原生公式。
/// </summary>
public static partial class OmmlBuilder
{
    /// <summary>构造一个行内公式对象 &lt;m:oMath&gt;，上层嵌进 Run/Paragraph。</summary>
    public static OfficeMath BuildInline(IEnumerable<MathNode> nodes) =>
        new(Emit(nodes));

    /// <summary>构造一个独立公式段落对象 &lt;m:oMathPara&gt;。</summary>
    public static Paragraph BuildBlock(IEnumerable<MathNode> nodes) =>
        new(new OfficeMath(Emit(nodes)));

    /// <summary>
    /// Nodes whose EmitNode result is null are dropped, so the output can hold fewer elements than
    /// the input.
    /// </summary>
    private static IEnumerable<OpenXmlElement> Emit(IEnumerable<MathNode> nodes)
    {
        foreach (var n in nodes)
        {
            var el = EmitNode(n);
            if (el is not null) yield return el;
        }
    }

    /// <summary>
    /// Text in every emitted run goes through here, keeping leading, trailing and repeated
    /// whitespace in the output.
    /// </summary>
    private static Text NewText(string s)
    {
        var t = new Text(s);
        // 保留空白（Tab/换行）
        t.Space = SpaceProcessingModeValues.Preserve;
        return t;
    }

    private static OpenXmlElement EmitRadical(RadicalNode r)
    {
        var rad = new Radical();
        // Word 数学环境规定：省略次数时必须显式声明 HideDegree=1，
        // 否则裸的 <m:deg/> 会被部分渲染器当作占位符显示成空白方框。
        if (r.Degree is null || r.Degree.Count == 0)
        {
            rad.Append(new RadicalProperties(
                new HideDegree { Val = BooleanValues.One }
            ));
        }
        else
        {
            rad.Append(new RadicalProperties());
        }
        // A Degree element is always appended, even when empty; with HideDegree set above, the
        // empty degree is not rendered.
        rad.Append(new Degree(Emit(r.Degree ?? new List<MathNode>())));
        rad.Append(new Base(Emit(r.Radicand)));
        return rad;
    }

    private static OpenXmlElement EmitScript(ScriptNode s)
    {
        bool hasSub = s.Sub is not null && s.Sub.Count > 0;
        bool hasSup = s.Sup is not null && s.Sup.Count > 0;

        // Each branch requires a non-empty list, so an empty Sub or Sup falls through just as null
        // does.
        if (hasSub && hasSup)
        {
            return new SubSuperscript(
                new Base(Emit(s.Base)),
                new SubArgument(Emit(s.Sub!)),
                new SuperArgument(Emit(s.Sup!)));
        }
        if (hasSup)
        {
            return new Superscript(
                new Base(Emit(s.Base)),
                new SuperArgument(Emit(s.Sup!)));
        }
        if (hasSub)
        {
            return new Subscript(
                new Base(Emit(s.Base)),
                new SubArgument(Emit(s.Sub!)));
        }
        // 没有上下标的空 ScriptNode 不该出现，返回空白 Run 兜底
        return new Run(NewText(""));
    }

    private static OpenXmlElement EmitDelimiter(DelimiterNode d)
    {
        // OMML 里定界符放在 <m:dPr> 中（两侧都没有定界符时也写出空字符）。
        var del = new Delimiter();
        // Both characters are written, an empty one included, so a delimiter with one side or none
        // stays so (an omitted begChr/endChr shows as "(" / ")" in Word).
        del.Append(new DelimiterProperties(new BeginChar { Val = d.Open }, new EndChar { Val = d.Close }));
        var inner = new Base();
        inner.Append(Emit(d.Content));
        del.Append(inner);
        return del;
    }

    private static OpenXmlElement EmitEquationArray(EquationArrayNode e)
    {
        // EquationArray 就是一个包含多行 <m:e> 的元素，OpenXml SDK 直接支持
        var ea = new EquationArray();
        // Each row becomes one base element; an empty Rows list yields an equation array with no
        // rows.
        foreach (var row in e.Rows)
        {
            ea.Append(new Base(Emit(row)));
        }
        // 如果有左定界符（cases 的 "{"、matrix 的 "["），用 Delimiter 包起来
        if (!string.IsNullOrEmpty(e.OpenDelim))
        {
            // 右定界符与左侧配对；cases 右侧为空（省略 endChr 时 Word 默认显示 ")"）
            var close = e.OpenDelim switch { "[" => "]", "(" => ")", _ => "" };
            return new Delimiter(
                new DelimiterProperties(new BeginChar { Val = e.OpenDelim }, new EndChar { Val = close }),
                new Base(ea)
            );
        }
        return ea;
    }
}
