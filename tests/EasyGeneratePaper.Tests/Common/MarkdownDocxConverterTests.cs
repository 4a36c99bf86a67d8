/*
 * Checks the conversion of OCR markdown into a Word file from end to end, and checks the
 * LaTeX-to-OMML step on its own. The first test serves one image from a local HttpListener on a
 * free port and writes a markdown file with a heading, an answer label, inline and display
 * formulas, a table, a data-URI image and a remote image. It then converts the file and compares
 * the counts in the conversion report with what it finds in the opened docx. The theory tests feed
 * single LaTeX fragments through LatexParser and OmmlBuilder.BuildInline and inspect the resulting
 * math element.
 */
using System.Net;
using System.Net.Sockets;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using EasyGeneratePaper.Common.Markdown;
using EasyGeneratePaper.Common.Markdown.Latex;
using EasyGeneratePaper.Common.Markdown.Omml;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using M = DocumentFormat.OpenXml.Math;

namespace EasyGeneratePaper.Tests.Common;

/// <summary>
/// The markdown that OCR returns becomes a Word file (job 16): MarkdownDocxConverter, LatexParser, OmmlBuilder.
/// </summary>
public sealed class MarkdownDocxConverterTests : IDisposable
{
    // 4 x 3 pixel PNG, and a 5 x 2 pixel lossless WebP
    private const string Png4x3 = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAADCAIAAAA7ljmRAAAAEElEQVR42mM4IScHRww4OQD1xwwx7+oCFgAAAABJRU5ErkJggg==";
    private const string Webp5x2 = "UklGRh4AAABXRUJQVlA4TBEAAAAvBEAAAAdQjyLXo/+BiOh/AAA=";

    /// <summary>
    /// Each test instance writes its markdown and docx into its own temporary folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("egp-md-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ConvertAsync_WritesFormulasTableAndImages()
    {
        using var server = new HttpListener();
        var port = FreePort();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The listener answers exactly one request with the WebP bytes and then closes the
        // response; only the remote image is fetched over HTTP.
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(Convert.FromBase64String(Webp5x2));
            context.Response.Close();
        });

        var md = Path.Combine(_dir, "ocr.md");
        var docx = Path.Combine(_dir, "ocr.docx");
        // In a $$ raw string, single braces and $ stay literal for the LaTeX, and only {{...}} is
        // interpolated.
        File.WriteAllText(md, $$"""
            # 第一章 函数

            【答案】 B，因为 $\frac{1}{2} + \sqrt{x}$ 成立，$\foo y$ 待查。

            | 题号 | 答案 |
            | --- | :---: |
            | 1 | A |

            $$f(x)=\begin{cases} x, & x \ge 0 \\ -x, & x < 0 \end{cases}$$

            ![图](data:image/png;base64,{{Png4x3}})

            ![网图](http://127.0.0.1:{{port}}/a.webp) 即 $y$
            """);

        var report = await MarkdownDocxConverter.ConvertAsync(md, docx);

        // There are four formulas: two inline ones in the answer line, the display cases block,
        // and $y$ after the remote image. The one containing \foo still counts as converted and
        // only records the unknown command.
        Assert.Equal((4, 4, 0), (report.MathTotal, report.MathOk, report.MathFailed));
        Assert.Equal(@"\foo", Assert.Single(report.UnknownCommands));
        Assert.Equal((1, 0), (report.ImagesInlined, report.ImagesFailed));

        using var doc = WordprocessingDocument.Open(docx, false);
        var main = doc.MainDocumentPart!;
        var body = main.Document!.Body!;
        var maths = body.Descendants<M.OfficeMath>().ToList();
        Assert.Equal(4, maths.Count);
        Assert.Single(maths[0].Descendants<M.Fraction>());
        Assert.Single(maths[0].Descendants<M.Radical>());
        // The two rows of the cases environment become two Base elements of a single
        // EquationArray.
        Assert.Equal(2, body.Descendants<M.EquationArray>().Single().Elements<M.Base>().Count());
        // Cell texts come in row order with the header first; the alignment row of the markdown
        // table produces no cells.
        Assert.Equal(["题号", "答案", "1", "A"], body.Descendants<Table>().Single().Descendants<TableCell>().Select(c => c.InnerText));

        var label = body.Descendants<Run>().First(r => r.InnerText == "【答案】");
        Assert.NotNull(label.RunProperties!.Bold);
        // The answer label run is bold and colored C00000.
        Assert.Equal("C00000", label.RunProperties.Color!.Val!.Value);

        // each picture in its own part with its own type, sized 9525 EMU a pixel
        var pictures = body.Descendants<Drawing>()
            .Select(d => (main.GetPartById(d.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Single().Embed!.Value!).ContentType,
                d.Descendants<DW.Extent>().Single().Cx!.Value, d.Descendants<DW.Extent>().Single().Cy!.Value));
        // At 9525 EMU a pixel (914400 EMU an inch at 96 pixels an inch), the 4 x 3 PNG becomes
        // 38100 x 28575 and the 5 x 2 WebP becomes 47625 x 19050.
        Assert.Equal([("image/png", 4 * 9525L, 3 * 9525L), ("image/webp", 5 * 9525L, 2 * 9525L)], pictures);
    }

    /// <summary>Row breaks after \nonumber survive; matrices and cases get their delimiters, each side as written.</summary>
    [Theory]
    [InlineData(@"\begin{cases} x=1 \nonumber \\ y=2 \end{cases}", "{", "", 2)]
    [InlineData(@"\begin{bmatrix} 1 & 2 \\ 3 & 4 \end{bmatrix}", "[", "]", 2)]
    [InlineData(@"\begin{pmatrix} 1 & 2 \\ 3 & 4 \end{pmatrix}", "(", ")", 2)]
    [InlineData(@"\left\{ x \right.", "{", "", 0)]
    [InlineData(@"\left. x \right.", "", "", 0)]
    public void LatexToOmml_KeepsRowsAndDelimiters(string latex, string open, string close, int rows)
    {
        var math = OmmlBuilder.BuildInline(new LatexParser(latex).Parse());

        // Single requires exactly one delimiter in each fragment.
        var props = math.Descendants<M.DelimiterProperties>().Single();
        // An expected "" means the character element is present with an empty value; with ?. a
        // missing element would give null, and that would not equal "".
        Assert.Equal(open, props.GetFirstChild<M.BeginChar>()?.Val?.Value);
        Assert.Equal(close, props.GetFirstChild<M.EndChar>()?.Val?.Value);
        // Rows are counted as the Base elements of the equation array, and 0 when the fragment
        // makes no array, as with plain \left ... \right.
        Assert.Equal(rows, math.Descendants<M.EquationArray>().SingleOrDefault()?.Elements<M.Base>().Count() ?? 0);
    }

    /// <summary>An array's column spec is no content; scripts in a roman group and circled numbers keep their text.</summary>
    [Theory]
    [InlineData(@"\begin{array}{cc}1&2\end{array}", "1 2")]
    [InlineData(@"\mathrm{H_2O}", "H_2O")]
    [InlineData(@"\textcircled{1}", "①")]
    public void LatexToOmml_KeepsText(string latex, string text) =>
        Assert.Equal(text, OmmlBuilder.BuildInline(new LatexParser(latex).Parse()).InnerText);

    private static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port, which is read back and then
        // released for the HttpListener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
