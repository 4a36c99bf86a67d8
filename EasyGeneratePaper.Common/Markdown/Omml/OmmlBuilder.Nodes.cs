using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Math;
using EasyGeneratePaper.Common.Markdown.Latex;

namespace EasyGeneratePaper.Common.Markdown.Omml;

public static partial class OmmlBuilder
{
    /// <summary>把单个 MathNode 转成对应的 OMML 元素；换行节点（RowBreakNode）不产生输出，返回 null。</summary>
    private static OpenXmlElement? EmitNode(MathNode node) => node switch
    {
        TextNode t => new Run(NewText(t.Text)),
        // 函数名、\text 等保持正体
        LiteralNode l => new Run(new RunProperties(new Style { Val = StyleValues.Plain }), NewText(l.Text)),
        FractionNode f => new Fraction(new Numerator(Emit(f.Numerator)), new Denominator(Emit(f.Denominator))),
        OverArrowNode o => new Accent(new AccentProperties(new AccentChar { Val = "\u20D7" }), new Base(Emit(o.Content))),
        OverlineNode o => new Bar(new BarProperties(new Position { Val = VerticalJustificationValues.Top }), new Base(Emit(o.Content))),
        RadicalNode r => EmitRadical(r),
        ScriptNode s => EmitScript(s),
        DelimiterNode d => EmitDelimiter(d),
        EquationArrayNode e => EmitEquationArray(e),
        RowBreakNode => null,
        _ => throw new NotSupportedException("不支持的公式节点：" + node.GetType().Name)
    };
}
