namespace EasyGeneratePaper.Common.Markdown.Latex;

/// <summary>
/// LaTeX 表达式解析出来的中间 AST（数学树），独立于任何输出格式。
/// 由 <see cref="LatexParser"/> 产出，由 OMML 生成器等下游模块消费。
/// </summary>
public abstract class MathNode
{
    protected MathNode() { }
}

/// <summary>需要原样输出的文本（希腊字母、运算符、数字等）。</summary>
public sealed class TextNode : MathNode
{
    public TextNode() { }
    public TextNode(string text) => Text = text;
    /// <summary>
    /// Defaults to empty, so a TextNode created with the parameterless constructor never carries a
    /// null Text.
    /// </summary>
    public string Text { get; set; } = "";
}

/// <summary>需要保留原始样式的文本。</summary>
public sealed class LiteralNode : MathNode
{
    public LiteralNode() { }
    public string Text { get; set; } = "";
}

/// <summary>分式 \frac{num}{den}。</summary>
public sealed class FractionNode : MathNode
{
    public FractionNode() { }
    public List<MathNode> Numerator { get; set; } = [];
    public List<MathNode> Denominator { get; set; } = [];
}

/// <summary>根式 \sqrt{...} 或 \sqrt[n]{...}。</summary>
public sealed class RadicalNode : MathNode
{
    public RadicalNode() { }
    /// <summary>
    /// Null means the source had no index, as in \sqrt{x}; an empty list is treated the same way
    /// when the radical is emitted.
    /// </summary>
    public List<MathNode>? Degree { get; set; }
    public List<MathNode> Radicand { get; set; } = [];
}

/// <summary>上下标组合（^、_）。</summary>
public sealed class ScriptNode : MathNode
{
    public ScriptNode() { }
    public List<MathNode> Base { get; set; } = [];
    /// <summary>
    /// Null and empty both count as absent here; when both Sub and Sup are absent, the node becomes
    /// a blank run instead of a script.
    /// </summary>
    public List<MathNode>? Sub { get; set; }
    public List<MathNode>? Sup { get; set; }
}

/// <summary>定界符 \left⟨char⟩ ... \right⟨char⟩。</summary>
public sealed class DelimiterNode : MathNode
{
    public DelimiterNode() { }
    /// <summary>
    /// An empty Open or Close string means that side has no delimiter; with both empty, the emitted
    /// delimiter draws no character at all.
    /// </summary>
    public string Open { get; set; } = "";
    public string Close { get; set; } = "";
    public List<MathNode> Content { get; set; } = [];
}

/// <summary>方程组/矩阵 \begin{cases} ... \end{cases} 或 matrix 系列。</summary>
public sealed class EquationArrayNode : MathNode
{
    public EquationArrayNode() { }
    /// <summary>多行，每行是一组节点，对应 & 符号分隔的列内容。</summary>
    public List<List<MathNode>> Rows { get; set; } = [];
    /// <summary>左侧定界符（如 cases 的 "{"，matrix 的 "["），空串为无定界符。</summary>
    public string OpenDelim { get; set; } = "";
}

/// <summary>显式换行 \\。</summary>
public sealed class RowBreakNode : MathNode
{
    /// <summary>
    /// Carries no data; only its position in a node list marks where the row ends.
    /// </summary>
    public RowBreakNode() { }
}

/// <summary>带正向箭头的上划线 \overrightarrow{...}。</summary>
public sealed class OverArrowNode : MathNode
{
    public OverArrowNode() { }
    public List<MathNode> Content { get; set; } = [];
}

/// <summary>上划线 \overline{...}（线段等）。</summary>
public sealed class OverlineNode : MathNode
{
    public OverlineNode() { }
    public List<MathNode> Content { get; set; } = [];
}
