/*
 * Tests the docx preprocessing pipeline on EQ field codes. One test builds a paragraph holding a
 * complex field (begin, code " EQ \f(a+1,2) ", separate, cached result, end) and checks that the
 * prepared copy holds one OMML fraction in its place while the source keeps its field. The other
 * checks that a file with no field comes back unmodified at its own path. Prepared results are
 * disposable, and disposing a modified one deletes its copy.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using EasyGeneratePaper.Services.Abstractions;
using M = DocumentFormat.OpenXml.Math;

namespace EasyGeneratePaper.Tests.Services;

public sealed class EqFieldPreprocessTests : IDisposable
{
    private readonly ServicesHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void Prepare_EqFractionField_BecomesOmmlFractionOnTempCopy()
    {
        var source = Path.Combine(_host.Root, "eq.docx");
        // The using block closes the package so its parts are written to disk before Prepare reads
        // the file.
        using (var document = WordprocessingDocument.Create(source, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new Run(new Text("计算")),
                    new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                    new Run(new FieldCode(@" EQ \f(a+1,2) ")),
                    new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
                    new Run(new Text("a+1/2")),
                    new Run(new FieldChar { FieldCharType = FieldCharValues.End })),
                new Paragraph(new Run(new Text("普通段落")))));
        }

        var prepared = _host.Get<IDocxPreprocessingPipeline>().Prepare(source);
        Assert.True(prepared.Modified);
        using (var document = WordprocessingDocument.Open(prepared.Path, false))
        {
            var body = document.MainDocumentPart!.Document.Body!;
            var fraction = Assert.Single(body.Descendants<M.OfficeMath>()).GetFirstChild<M.Fraction>()!;
            Assert.Equal(("a+1", "2"), (fraction.Numerator!.InnerText, fraction.Denominator!.InnerText));
            Assert.Empty(body.Descendants<FieldCode>());
            Assert.Empty(body.Descendants<FieldChar>());
            // InnerText joins text with no separators: "计算" plus numerator "a+1" plus denominator
            // "2" gives "计算a+12", so the cached result "a+1/2" was dropped with the field.
            Assert.Equal(["计算a+12", "普通段落"], body.Elements<Paragraph>().Select(p => p.InnerText));
        }
        // Disposed by hand rather than by using, so the next lines can check that the temporary
        // copy is deleted and the source is untouched.
        prepared.Dispose();

        Assert.False(File.Exists(prepared.Path));
        using var original = WordprocessingDocument.Open(source, false);
        Assert.Single(original.MainDocumentPart!.Document.Body!.Descendants<FieldCode>());
    }

    [Fact]
    public void Prepare_WithoutEqField_KeepsOriginalPath()
    {
        // The second line starts with "EQ" only as plain text, so a match on text alone would
        // wrongly count as a field.
        var source = _host.WriteDocx("plain.docx", "1、1+1=?", "EQ 不是域");

        using var prepared = _host.Get<IDocxPreprocessingPipeline>().Prepare(source);

        Assert.False(prepared.Modified);
        Assert.Equal(source, prepared.Path);
    }
}
