/*
 * Rewrites EQ field codes in the main document part as inline OMML math. Process handles simple
 * fields first, then complex fields whose begin, separate and end runs are siblings.
 * CollectComplexField gathers those runs and the instruction text. TryReplace passes everything
 * after the EQ keyword to the nested EqParser and hands the resulting MathNode list to
 * OmmlBuilder. A field whose code fails to parse stays as it was and is counted as kept.
 * NeedsProcessing lets the caller skip documents that contain no EQ field.
 */
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using EasyGeneratePaper.Common.Markdown.Latex;
using EasyGeneratePaper.Common.Markdown.Omml;
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>
/// 把 Word 旧式公式域（EQ 域，如 EQ \f(1,2)）改写为原生公式 &lt;m:oMath&gt;。
/// 支持试卷常见开关：\f 分式、\r 根式、\s\up/\do 上下标、\b 括号；读不懂的域保持原样。
/// </summary>
public sealed class EqFieldToOmmlPreprocessor : IDocxPreprocessor
{
    /// <summary>
    /// The instruction's first word, after optional spaces, must be EQ in any case; the word
    /// boundary keeps longer words such as EQUAL from matching.
    /// </summary>
    private static readonly Regex EqInstruction = new(@"^\s*EQ\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <inheritdoc />
    public string Name => "EQ 域转公式";

    /// <inheritdoc />
    public int Order => 100;

    /// <inheritdoc />
    public bool NeedsProcessing(WordprocessingDocument document)
    {
        var root = document.MainDocumentPart?.Document;
        if (root is null) return false;
        return root.Descendants<SimpleField>().Any(f => EqInstruction.IsMatch(f.Instruction?.Value ?? ""))
            || root.Descendants<FieldCode>().Any(c => EqInstruction.IsMatch(c.Text));
    }

    /// <inheritdoc />
    public void Process(WordprocessingDocument document, ILogger logger)
    {
        var root = document.MainDocumentPart?.Document;
        if (root is null) return;
        int converted = 0, kept = 0;

        // 简单域 <w:fldSimple w:instr="EQ ...">：整个元素（连同其缓存结果）替换为公式
        foreach (var field in root.Descendants<SimpleField>().ToList())
        {
            var instruction = field.Instruction?.Value ?? "";
            if (!EqInstruction.IsMatch(instruction)) continue;
            if (TryReplace([field], instruction, logger)) converted++; else kept++;
        }

        // 复杂域 begin … instrText … separate … 结果 … end：同一段落内的这些 Run 一并替换为公式
        foreach (var begin in root.Descendants<FieldChar>().Where(c => c.FieldCharType?.Value == FieldCharValues.Begin).ToList())
        {
            // Only a begin mark inside a Run that still has a parent can open a field, because the
            // walk follows that run's siblings.
            if (begin.Parent is not Run beginRun || beginRun.Parent is null) continue;
            var runs = CollectComplexField(beginRun, out var instruction);
            // Unsupported layouts and non-EQ fields are skipped without being counted; only parse
            // failures add to kept.
            if (runs is null || !EqInstruction.IsMatch(instruction)) continue;
            if (TryReplace(runs, instruction, logger)) converted++; else kept++;
        }

        logger.LogInformation("{Name}：已转换 {Converted} 个 EQ 域，{Kept} 个无法识别保持原样", Name, converted, kept);
    }

    /// <summary>
    /// 从 begin 所在 Run 起收集到 end 为止的同级 Run，并拼出域代码；
    /// 域跨段落、嵌套其他域或中间夹着含 Run 的容器时返回 null（不处理）。
    /// </summary>
    private static List<Run>? CollectComplexField(Run begin, out string instruction)
    {
        instruction = "";
        var runs = new List<Run> { begin };
        var code = new StringBuilder();
        var inCode = true;
        // The walk stays among the siblings of the begin run, so a field whose end lies in another
        // paragraph runs out of siblings and yields null.
        for (var element = begin.NextSibling(); element is not null; element = element.NextSibling())
        {
            if (element is not Run run)
            {
                // 书签、校对标记等留在原处；含 Run 的容器（超链接、修订）无法安全改写
                if (element.Descendants<Run>().Any()) return null;
                continue;
            }
            runs.Add(run);
            var type = run.GetFirstChild<FieldChar>()?.FieldCharType?.Value;
            if (type == FieldCharValues.Begin) return null;
            // The end run is added before returning, so the list spans begin through end and all
            // of it is removed.
            if (type == FieldCharValues.End)
            {
                instruction = code.ToString();
                return runs;
            }
            // Only field code before separate forms the instruction; the runs after it are the
            // cached display result and are collected only so they can be removed. Runs [begin][
            // EQ \f(1,2)][separate][result][end] give the instruction ' EQ \f(1,2)' and five runs.
            if (type == FieldCharValues.Separate) inCode = false;
            else if (inCode) foreach (var part in run.Elements<FieldCode>()) code.Append(part.Text);
        }
        return null;
    }

    /// <summary>解析成功则在原位置插入 &lt;m:oMath&gt; 并移除域元素；解析失败记录警告并保持原样。</summary>
    private static bool TryReplace(IReadOnlyList<OpenXmlElement> elements, string instruction, ILogger logger)
    {
        List<MathNode> nodes;
        // Only FormatException counts as unreadable syntax; other exceptions reach the caller.
        try
        {
            // Trim followed by [2..] drops the EQ keyword that the regex already matched, so ' EQ
            // \r(3,x)' is parsed as '\r(3,x)'.
            nodes = new EqParser(instruction.Trim()[2..].Trim()).Parse();
        }
        catch (FormatException ex)
        {
            logger.LogWarning("无法识别的 EQ 域，保持原样：{Instruction}（{Reason}）", instruction, ex.Message);
            return false;
        }
        // Inserting before the first element puts the math where the field was; the elements are
        // removed only afterwards, because the first one serves as the anchor.
        elements[0].InsertBeforeSelf(OmmlBuilder.BuildInline(nodes));
        foreach (var element in elements) element.Remove();
        return true;
    }

    /// <summary>EQ 域代码的递归下降解析器，产出 MathNode 树；遇到不支持的写法抛 FormatException。</summary>
    private sealed class EqParser(string code)
    {
        private int _pos;

        public List<MathNode> Parse() => ParseSequence(inArgument: false);

        /// <summary>读一段内容；在参数内遇到同层的 ',' 或 ')' 时停下（由 ReadArgs 消费）。</summary>
        private List<MathNode> ParseSequence(bool inArgument)
        {
            var nodes = new List<MathNode>();
            var text = new StringBuilder();
            // depth tracks plain parentheses inside an argument. In \f((a,b),2), the comma within
            // (a,b) is kept as text, and the comma after it ends the numerator.
            var depth = 0;
            while (_pos < code.Length)
            {
                var c = code[_pos];
                // Pending text is flushed before a switch so that \s can take its last character
                // as the base.
                if (c == '\\' && _pos + 1 < code.Length && char.IsAsciiLetter(code[_pos + 1]))
                {
                    if (text.Length > 0) nodes.Add(new TextNode(text.ToString()));
                    text.Clear();
                    _pos++;
                    nodes.Add(ParseSwitch(ReadName(), nodes));
                    continue;
                }
                if (c == '\\' && _pos + 1 < code.Length)
                {
                    // \, \( \) 等转义字符按原样输出
                    text.Append(code[_pos + 1]);
                    _pos += 2;
                    continue;
                }
                if (inArgument && depth == 0 && c is ',' or ')') break;
                if (c == '(') depth++;
                else if (c == ')') depth--;
                text.Append(c);
                _pos++;
            }
            if (text.Length > 0) nodes.Add(new TextNode(text.ToString()));
            return nodes;
        }

        private MathNode ParseSwitch(string name, List<MathNode> before)
        {
            switch (name.ToLowerInvariant())
            {
                case "f":
                    var fraction = ReadArgs(2, 2);
                    return new FractionNode { Numerator = fraction[0], Denominator = fraction[1] };
                case "r":
                    // \r(x) 平方根；\r(n,x) n 次根
                    var root = ReadArgs(1, 2);
                    // With one argument, root[^1] is that argument and Degree stays null, which
                    // gives a square root.
                    return new RadicalNode { Degree = root.Count == 2 ? root[0] : null, Radicand = root[^1] };
                case "s":
                    // \s\upN(...) 上标、\s\doN(...) 下标，作用于前一个元素（文本取其末字符）
                    var option = ReadOption();
                    if (option is not ("up" or "do")) throw new FormatException(@"\s 仅支持 \up 与 \do");
                    var script = ReadArgs(1, 1)[0];
                    var baseNodes = new List<MathNode>();
                    if (before.Count > 0 && before[^1] is TextNode { Text.Length: > 1 } text)
                    {
                        baseNodes.Add(new TextNode(text.Text[^1..]));
                        text.Text = text.Text[..^1];
                    }
                    else if (before.Count > 0)
                    {
                        // A one-character text or any other node moves whole into the base; with
                        // no previous node, the base is empty.
                        baseNodes.Add(before[^1]);
                        before.RemoveAt(before.Count - 1);
                    }
                    return option == "up"
                        ? new ScriptNode { Base = baseNodes, Sup = script }
                        : new ScriptNode { Base = baseNodes, Sub = script };
                case "b":
                    // 默认圆括号；\lc\c、\rc\c 只画一侧，\bc\c 两侧（右侧取配对字符）
                    string open = "", close = "";
                    var custom = false;
                    // Options can repeat, so \lc\[\rc\] sets both sides; each option needs a
                    // backslash and the bracket character right after it.
                    while (ReadOption() is { } bracket)
                    {
                        if (bracket is not ("lc" or "rc" or "bc") || _pos >= code.Length - 1 || code[_pos] != '\\')
                            throw new FormatException($@"\b 不支持的选项 \{bracket}");
                        var ch = code[_pos + 1].ToString();
                        _pos += 2;
                        custom = true;
                        if (bracket != "rc") open = ch;
                        if (bracket == "rc") close = ch;
                        // \bc mirrors the opening bracket, so \bc\{ gives { and }; a character
                        // without a pair, such as |, is used on both sides.
                        if (bracket == "bc") close = ch switch { "(" => ")", "[" => "]", "{" => "}", "<" => ">", _ => ch };
                    }
                    // Without options, both sides are round brackets; \lc alone leaves Close
                    // empty, so only the left side shows.
                    if (!custom) (open, close) = ("(", ")");
                    return new DelimiterNode { Open = open, Close = close, Content = ReadArgs(1, 1)[0] };
                default:
                    throw new FormatException($@"不支持的开关 \{name}");
            }
        }

        /// <summary>读开关后的选项名（如 \up6 的 "up"，数字一并跳过）；后面不是选项时返回 null。</summary>
        private string? ReadOption()
        {
            SkipSpaces();
            if (_pos + 1 >= code.Length || code[_pos] != '\\' || !char.IsAsciiLetter(code[_pos + 1])) return null;
            _pos++;
            var name = ReadName().ToLowerInvariant();
            while (_pos < code.Length && (char.IsAsciiDigit(code[_pos]) || code[_pos] == ' ')) _pos++;
            return name;
        }

        private string ReadName()
        {
            var start = _pos;
            while (_pos < code.Length && char.IsAsciiLetter(code[_pos])) _pos++;
            return code[start.._pos];
        }

        /// <summary>读 "(a,b,…)" 形式的参数表，参数个数须在 [min, max] 内。</summary>
        private List<List<MathNode>> ReadArgs(int min, int max)
        {
            SkipSpaces();
            if (_pos >= code.Length || code[_pos] != '(') throw new FormatException("开关后缺少参数括号");
            _pos++;
            var args = new List<List<MathNode>>();
            while (true)
            {
                // Each ParseSequence call stops at a depth-0 comma or closing parenthesis, which
                // is consumed here; a ')' ends the list, so (a,b) yields two arguments.
                args.Add(ParseSequence(inArgument: true));
                if (_pos >= code.Length) throw new FormatException("参数括号未闭合");
                if (code[_pos++] == ')') break;
            }
            if (args.Count < min || args.Count > max) throw new FormatException($"参数个数 {args.Count} 不在 {min}~{max} 之间");
            return args;
        }

        private void SkipSpaces()
        {
            while (_pos < code.Length && code[_pos] == ' ') _pos++;
        }
    }
}
