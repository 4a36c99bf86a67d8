/*
 * Turns a LaTeX math string into a list of MathNode trees in one left-to-right pass over a single
 * shared cursor, _pos, into _src. Parse drives ParseSequence, which gathers plain characters and
 * symbol commands (mapped to Unicode) in a buffer and emits structural nodes for fractions,
 * radicals, \left…\right pairs, environments, scripts and over-marks. ParseArg, ReadCommand,
 * ReadGroupRaw and ReadDelimiter all advance the same cursor, so each caller depends on the
 * position the previous reader leaves behind. A closing brace or \right is not consumed by the
 * sequence that meets it; the construct that opened it consumes it. Adjacent text is merged at the
 * top level only.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EasyGeneratePaper.Common.Markdown.Latex;

/// <summary>LaTeX 数学公式解析器：字符流 → AST。</summary>
public sealed class LatexParser
{
    /// <summary>
    /// Source text; the constructor turns null into an empty string, so Parse on null input returns
    /// an empty list.
    /// </summary>
    private readonly string _src;
    /// <summary>
    /// Shared read cursor for every reader method; it is never reset, so a second Parse on the same
    /// instance resumes where the first stopped.
    /// </summary>
    private int _pos;

    public LatexParser(string src) => _src = src ?? "";

    /// <summary>
    /// At the outermost level, parsing stops at the first unmatched '}', a stray \right or an \end,
    /// and everything after it is ignored. Only neighbouring TextNodes in the returned top-level
    /// list are merged; nested lists keep their separate pieces.
    /// </summary>
    public List<MathNode> Parse() => MergeTexts(ParseSequence(topLevel: true));

    private void SkipSpace()
    {
        while (_pos < _src.Length && _src[_pos] is ' ' or '\t' or '\n' or '\r') _pos++;
    }

    /// <param name="topLevel">true=外层 false=花括号组内</param>
    private List<MathNode> ParseSequence(bool topLevel)
    {
        var nodes = new List<MathNode>();
        var buf = new StringBuilder();
        // Buffered characters become one TextNode; every structural branch flushes first so that
        // text before a construct keeps its place in the order.
        void Flush() { if (buf.Length > 0) { nodes.Add(new TextNode(buf.ToString())); buf.Clear(); } }

        while (_pos < _src.Length)
        {
            char ch = _src[_pos];
            if (ch == '\\')
            {
                int cmdStart = _pos;
                string cmd = ReadCommand();
                // ReadCommand returns "\\" for a doubled backslash, which marks a row break that
                // ParseRows later splits on.
                if (cmd == "\\") { Flush(); nodes.Add(new RowBreakNode()); continue; }
                if (cmd == "right") { _pos = cmdStart; break; }   // 留给 \left 解析
                // \end consumes its environment name without checking it against the \begin, then
                // ends the sequence, which hands control back to ParseRows.
                if (cmd == "end") { Flush(); ReadGroupRaw(); break; }

                // Function names become LiteralNodes, so MergeTexts never joins them with
                // neighbouring letters.
                if (FunctionNames.Contains(cmd)) { Flush(); nodes.Add(new LiteralNode { Text = cmd }); continue; }

                switch (cmd)
                {
                    // All four fraction variants give the same node; each argument is either a
                    // braced group or a single token, so "\frac12" yields 1 over 2.
                    case "frac": case "dfrac": case "tfrac": case "cfrac":
                    {
                        Flush();
                        var num = ParseArg();
                        var den = ParseArg();
                        nodes.Add(new FractionNode { Numerator = num, Denominator = den });
                        continue;
                    }
                    case "sqrt":
                    {
                        Flush();
                        List<MathNode>? degree = null;
                        SkipSpace();
                        // An optional [degree] is read as raw text up to the first ']' and parsed
                        // by a separate parser; with no ']' the degree takes the rest of the
                        // source.
                        if (_pos < _src.Length && _src[_pos] == '[')
                        {
                            _pos++;
                            int s = _pos;
                            while (_pos < _src.Length && _src[_pos] != ']') _pos++;
                            string degSrc = _src.Substring(s, Math.Min(_pos, _src.Length) - s);
                            if (_pos < _src.Length) _pos++;
                            degree = new LatexParser(degSrc).Parse();
                        }
                        nodes.Add(new RadicalNode { Degree = degree, Radicand = ParseArg() });
                        continue;
                    }
                    case "left":
                    {
                        Flush();
                        // The opening delimiter becomes a display string, and "\left." gives an
                        // empty one.
                        string open = ReadDelimiter();
                        // The inner sequence stops at \right (rewinding to its backslash), at an
                        // unmatched '}', or at the end of input.
                        var inner = ParseSequence(false);
                        string close = "";
                        SkipSpace();
                        // A missing \right leaves Close empty; any other command found here is put
                        // back for the enclosing loop to read.
                        if (_pos < _src.Length && _src[_pos] == '\\')
                        {
                            int save = _pos;
                            if (ReadCommand() == "right") close = ReadDelimiter();
                            else _pos = save;
                        }
                        nodes.Add(new DelimiterNode { Open = open, Close = close, Content = inner });
                        continue;
                    }
                    case "begin":
                    {
                        Flush();
                        string env = ReadGroupRaw();
                        if (env == "array") ReadGroupRaw();   // 列格式 {cc} 不是内容
                        // ParseRows reads until the next \end or an unmatched '}'.
                        var rows = ParseRows(env);
                        // Only cases, bmatrix and pmatrix get an opening delimiter; any other
                        // environment, including array, gets an empty one.
                        nodes.Add(new EquationArrayNode { Rows = rows, OpenDelim = env switch { "cases" => "{", "bmatrix" => "[", "pmatrix" => "(", _ => "" } });
                        continue;
                    }
                    case "text": case "mbox": case "hbox": case "textrm": case "mathrm": case "mathbf":
                        Flush();
                        // The argument is parsed as math and then flattened to a string, so braces
                        // and symbol commands inside \text still apply; scripts are kept as _ / ^ text,
                        // nodes other than text, literal, fraction, radical and script are dropped.
                        nodes.Add(new LiteralNode { Text = Flatten(ParseArg()) });
                        continue;
                    case "textcircled":
                        Flush();
                        // A number 0-20 becomes its circled digit; any other argument gives the bare ring.
                        buf.Append(int.TryParse(Flatten(ParseArg()), out int circled) && circled is >= 0 and <= 20 ? "⓪①②③④⑤⑥⑦⑧⑨⑩⑪⑫⑬⑭⑮⑯⑰⑱⑲⑳"[circled] : '○');
                        continue;
                    case "notag": case "nonumber":
                        // These produce no output and read no argument.
                        continue;
                    case "label": case "tag":
                        // The argument is parsed and thrown away.
                        ParseArg();
                        continue;
                    case "hspace": case "vspace":
                        // The size argument is discarded and replaced by a single space, whatever
                        // length it gives.
                        ParseArg();
                        buf.Append(' ');
                        continue;
                    case "overrightarrow":
                        Flush();
                        nodes.Add(new OverArrowNode { Content = ParseArg() });
                        continue;
                    case "overline":
                        Flush();
                        nodes.Add(new OverlineNode { Content = ParseArg() });
                        continue;
                    default:
                        // Any other command, including ones that take arguments, is mapped as a
                        // symbol; a braced group that follows is then parsed as ordinary input.
                        buf.Append(MapCommand(cmd));
                        continue;
                }
            }

            // A script takes its base from the last buffered character, or else from the last
            // node, or else gets an empty base when it starts the sequence.
            if (ch == '^' || ch == '_')
            {
                _pos++;
                var arg = ParseArg();
                List<MathNode> baseNodes;
                ScriptNode script;
                if (buf.Length > 0)
                {
                    // 脚标只作用于缓冲末尾的一个符号（如 "$10^4$" 中只有 "0" 带上标 4）
                    string s = buf.ToString();
                    baseNodes = [new TextNode(s.Substring(s.Length - 1))];
                    buf.Length = s.Length - 1;
                    Flush();
                }
                else if (nodes.Count > 0)
                {
                    var last = nodes[^1];
                    // A script of the other kind joins the existing ScriptNode, so "x_1^2" becomes
                    // one node with both. A repeated kind, as in "x^2^3", wraps the first
                    // ScriptNode as the base of a new one.
                    if (last is ScriptNode existing && (ch == '^' ? existing.Sup : existing.Sub) == null)
                    {
                        if (ch == '^') existing.Sup = arg; else existing.Sub = arg;
                        continue;
                    }
                    // The whole last node becomes the base. This is how "{ab}^2" puts the script
                    // on "ab" rather than on "b".
                    nodes.RemoveAt(nodes.Count - 1);
                    baseNodes = [last];
                }
                else baseNodes = [];
                script = new ScriptNode { Base = baseNodes };
                if (ch == '^') script.Sup = arg; else script.Sub = arg;
                nodes.Add(script);
                continue;
            }

            if (ch == '{')
            {
                Flush();
                _pos++;
                // Group contents are spliced in without a wrapping node; braces only decide what
                // counts as one script base or argument.
                nodes.AddRange(ParseSequence(false));
                // A missing '}' at the end of input is tolerated.
                if (_pos < _src.Length && _src[_pos] == '}') _pos++;
                continue;
            }
            if (ch == '}')
            {
                break;               // 由外层组处理消耗
            }
            if (ch == '&')
            {
                _pos++;
                buf.Append(' ');      // 列分隔当空格
                continue;
            }

            buf.Append(ch);
            _pos++;
        }
        Flush();
        return nodes;
    }

    private List<List<MathNode>> ParseRows(string env)
    {
        var items = ParseSequence(false);
        var rows = new List<List<MathNode>>();
        var cur = new List<MathNode>();
        foreach (var n in items)
            if (n is RowBreakNode) { rows.Add(cur); cur = new List<MathNode>(); }
            else cur.Add(n);
        // A trailing \\ leaves an empty row that is dropped, but empty input still yields one
        // empty row: "a\\b\\" gives two rows and "" gives one.
        if (cur.Count > 0 || rows.Count == 0) rows.Add(cur);
        return rows;
    }

    // ---------- 读取原语 ----------

    private string ReadCommand()
    {
        // Precondition: _pos is on a backslash.
        _pos++;                                   // 跳过反斜杠
        // A lone trailing backslash yields an empty name, which the default mapping in
        // ParseSequence turns into "¿?".
        if (_pos >= _src.Length) return "";
        char c = _src[_pos];
        // A run of ASCII letters forms a multi-letter name; any other character, including a digit
        // or a second backslash, is a one-character name.
        if (char.IsAsciiLetter(c))
        {
            int start = _pos;
            while (_pos < _src.Length && char.IsAsciiLetter(_src[_pos])) _pos++;
            return _src[start.._pos];
        }
        _pos++;
        return c.ToString();                       // 单符号命令：\\ \{ \} \, \; \. \| 数字等
    }

    private string ReadGroupRaw()
    {
        SkipSpace();
        // Without an opening brace nothing is consumed and an empty string is returned.
        if (_pos < _src.Length && _src[_pos] == '{')
        {
            _pos++;
            int start = _pos, depth = 1;
            // Nested braces are counted, so "{a{b}c}" returns "a{b}c". The loop stops on the
            // closing brace, which is skipped afterwards, and an unclosed group returns the rest
            // of the source.
            while (_pos < _src.Length && depth > 0)
            {
                if (_src[_pos] == '{') depth++;
                else if (_src[_pos] == '}') { depth--; if (depth == 0) break; }
                _pos++;
            }
            string content = _src.Substring(start, Math.Min(_pos, _src.Length) - start);
            if (_pos < _src.Length) _pos++;
            return content;
        }
        return "";
    }

    private List<MathNode> ParseArg()
    {
        SkipSpace();
        if (_pos >= _src.Length) return [];
        // A braced argument is parsed as a full sequence; otherwise exactly one token is read.
        if (_src[_pos] == '{')
        {
            _pos++;
            var inner = ParseSequence(false);
            if (_pos < _src.Length && _src[_pos] == '}') _pos++;
            return inner;
        }
        // 单符号实参
        var list = new List<MathNode>();
        char c = _src[_pos];
        if (c == '\\')
        {
            string cmd = ReadCommand();
            // Only \frac and \sqrt are rebuilt as structures when they appear as a bare argument.
            // Every other command, \dfrac and \text included, becomes a function literal or a
            // mapped symbol.
            if (cmd == "frac")
            {
                var n = ParseArg();
                var d = ParseArg();
                return [new FractionNode { Numerator = n, Denominator = d }];
            }
            if (cmd == "sqrt")
            {
                List<MathNode>? deg = null;
                SkipSpace();
                if (_pos < _src.Length && _src[_pos] == '[')
                {
                    _pos++;
                    int s = _pos;
                    while (_pos < _src.Length && _src[_pos] != ']') _pos++;
                    // Same degree handling as the \sqrt case in ParseSequence: raw text up to the
                    // first ']', parsed by its own parser.
                    deg = new LatexParser(_src[s..Math.Min(_pos, _src.Length)]).Parse();
                    if (_pos < _src.Length) _pos++;
                }
                return [new RadicalNode { Degree = deg, Radicand = ParseArg() }];
            }
            if (FunctionNames.Contains(cmd)) list.Add(new LiteralNode { Text = cmd });
            else list.Add(new TextNode(MapCommand(cmd)));
        }
        else
        {
            // Any other single character becomes text, even one the sequence loop treats
            // specially, such as '^' or '&'.
            list.Add(new TextNode(c.ToString()));
            _pos++;
        }
        return list;
    }

    private string ReadDelimiter()
    {
        SkipSpace();
        // At the end of input the delimiter is empty.
        if (_pos >= _src.Length) return "";
        char c = _src[_pos];
        if (c == '\\')
        {
            string cmd = ReadCommand();
            // Both \| and \Vert give a double bar; "\." and any command not listed give an empty
            // delimiter.
            return cmd switch
            {
                "{" => "{",
                "}" => "}",
                "|" => "‖",
                "lbrace" => "{",
                "rbrace" => "}",
                "langle" => "⟨",
                "rangle" => "⟩",
                "vert" => "|",
                "Vert" => "‖",
                "lceil" => "⌈",
                "rceil" => "⌉",
                "lfloor" => "⌊",
                "rfloor" => "⌋",
                "." => "",
                _ => "",
            };
        }
        _pos++;
        // A plain character is its own delimiter, for example "(" or "[", and "." means none.
        return c == '.' ? "" : c.ToString();
    }

    // ---------- 叶子平化（用于 \text） ----------

    private static string Flatten(List<MathNode> nodes)
    {
        // For example, "\frac{a}{b}" flattens to "(a)/(b)", and a script node with both parts
        // writes its subscript before its superscript.
        var b = new StringBuilder();
        foreach (var n in nodes)
        {
            switch (n)
            {
                case TextNode t: b.Append(t.Text); break;
                case LiteralNode l: b.Append(l.Text); break;
                case FractionNode f: b.Append('(').Append(Flatten(f.Numerator)).Append(")/(").Append(Flatten(f.Denominator)).Append(')'); break;
                case RadicalNode r: b.Append("√(").Append(Flatten(r.Radicand)).Append(')'); break;
                case ScriptNode s:
                    b.Append(Flatten(s.Base));
                    if (s.Sub is { Count: > 0 }) b.Append('_').Append(Flatten(s.Sub));
                    if (s.Sup is { Count: > 0 }) b.Append('^').Append(Flatten(s.Sup));
                    break;
            }
        }
        return b.ToString();
    }

    private static List<MathNode> MergeTexts(List<MathNode> nodes)
    {
        var result = new List<MathNode>();
        foreach (var n in nodes)
        {
            // The earlier TextNode is extended in place rather than replaced, so "a" followed by
            // "b" leaves one node "ab".
            if (n is TextNode t && result.Count > 0 && result[^1] is TextNode prev) prev.Text += t.Text;
            else result.Add(n);
        }
        return result;
    }

    // ---------- 符号命令 → Unicode ----------

    /// <summary>LaTeX 命令名 → Unicode 字符；未登记者返回 ¿name? 以便审计。</summary>
    public static string MapCommand(string cmd) => cmd switch
    {
        // 空白
        "," => " ",
        ":" => " ",
        ";" => " ",
        "!" => "",
        "quad" => "  ",
        "qquad" => "    ",
        " " => " ",
        "thinspace" => " ",

        // 二元运算
        "times" => "×",
        "div" => "÷",
        "cdot" => "⋅",
        "ast" => "∗",
        "star" => "⋆",
        "pm" => "±",
        "mp" => "∓",
        "circ" => "∘",
        "bullet" => "•",

        // 关系（含 amssymb 别名）
        "leq" or "le" => "≤",
        "geq" or "ge" => "≥",
        "neq" or "ne" => "≠",
        "approx" => "≈",
        "equiv" => "≡",
        "sim" => "∼",
        "simeq" => "≃",
        "cong" => "≅",
        "propto" => "∝",
        "ll" => "≪",
        "gg" => "≫",
        "leqslant" => "≤",
        "geqslant" => "≥",
        "lneq" => "≨",
        "gneq" => "≩",
        "subset" => "⊂",
        "supset" => "⊃",
        "subseteq" => "⊆",
        "supseteq" => "⊇",
        "in" => "∈",
        "notin" => "∉",
        "ni" => "∋",
        "cup" => "∪",
        "cap" => "∩",
        "emptyset" or "varnothing" => "∅",
        "forall" => "∀",
        "exists" => "∃",
        "complement" => "∁",
        "mid" => "|",
        "nmid" => "∤",

        // 分隔符
        "vert" => "|",
        "Vert" => "‖",
        "langle" => "⟨",
        "rangle" => "⟩",

        // 箭头与逻辑
        "lnot" or "neg" => "¬",
        "to" or "rightarrow" or "longrightarrow" => "→",
        "leftarrow" => "←",
        "Rightarrow" => "⇒",
        "Leftarrow" => "⇐",
        "Leftrightarrow" => "⇔",
        "leftrightarrow" => "↔",
        "mapsto" => "↦",
        "implies" => "⇒",
        "infty" => "∞",
        "deg" => "°",
        "angle" => "∠",
        "triangle" => "△",
        "parallel" => "∥",
        "perp" => "⊥",
        "because" => "∵",
        "therefore" => "∴",
        "prime" => "′",
        "dprime" => "″",
        "dots" or "ldots" => "…",
        "cdots" => "⋯",
        "vdots" => "⋮",
        "ddots" => "⋱",

        // 大型运算符
        "sum" => "∑",
        "prod" => "∏",
        "int" => "∫",
        "oint" => "∮",
        "partial" => "∂",
        "nabla" => "∇",
        "sqrt" => "√",

        // 几何
        "Box" => "□",
        "square" => "□",
        "blacksquare" => "■",
        "triangleq" => "≜",

        // 定界符
        "lceil" => "⌈",
        "rceil" => "⌉",
        "lfloor" => "⌊",
        "rfloor" => "⌋",

        // 希腊小写
        "alpha" => "α",
        "beta" => "β",
        "gamma" => "γ",
        "delta" => "δ",
        "epsilon" => "ε",
        "varepsilon" => "ε",
        "zeta" => "ζ",
        "eta" => "η",
        "theta" => "θ",
        "vartheta" => "θ",
        "iota" => "ι",
        "kappa" => "κ",
        "lambda" => "λ",
        "mu" => "μ",
        "nu" => "ν",
        "xi" => "ξ",
        "pi" => "π",
        "rho" => "ρ",
        "sigma" => "σ",
        "tau" => "τ",
        "upsilon" => "υ",
        "phi" => "φ",
        "varphi" => "φ",
        "chi" => "χ",
        "psi" => "ψ",
        "omega" => "ω",
        // 希腊大写
        "Gamma" => "Γ",
        "Delta" => "Δ",
        "Theta" => "Θ",
        "Lambda" => "Λ",
        "Xi" => "Ξ",
        "Pi" => "Π",
        "Sigma" => "Σ",
        "Phi" => "Φ",
        "Psi" => "Ψ",
        "Omega" => "Ω",

        // 字面转义
        "{" => "{",
        "}" => "}",
        "%" => "%",
        "$" => "$",
        "#" => "#",
        "&" => "&",
        "_" => "_",
        "|" => "‖",

        // 布局（忽略）
        "centering" or "limits" or "nolimits" or "medspace" or "displaystyle" => "",
        "bigg" or "bigl" or "bigr" or "Bigl" or "Bigr" or "big" => "",

        _ => "¿" + cmd + "?"
    };

    /// <summary>
    /// Commands in this set are kept as upright words in LiteralNodes instead of being mapped to
    /// symbols; matching is ordinal, so "\Sin" falls through to MapCommand.
    /// </summary>
    private static readonly HashSet<string> FunctionNames =
        new(StringComparer.Ordinal) { "sin", "cos", "tan", "cot", "sec", "csc",
            "arcsin", "arccos", "arctan", "sinh", "cosh", "tanh", "ln", "lg", "log",
            "lim", "max", "min", "det", "exp", "gcd", "mod" };
}
