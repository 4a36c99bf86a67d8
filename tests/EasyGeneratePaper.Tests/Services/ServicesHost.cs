using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using EasyGeneratePaper.Services.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace EasyGeneratePaper.Tests.Services;

/// <summary>
/// The services as the program registers them, on a new SQLite file in a temporary folder.
/// Not built with ValidateOnBuild: the Office converters come from the App.
/// </summary>
public sealed class ServicesHost : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("egp-services-").FullName;

    public ServiceProvider Provider { get; }

    public ServicesHost(Action<OcrModuleOptions>? configureOcr = null)
    {
        Provider = new ServiceCollection()
            .AddSqliteBusinessServices(Path.Combine(Root, "egp.db"), configureOcr: configureOcr)
            .BuildServiceProvider();
        Provider.EnsureDatabaseInitialized();
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>Writes a .docx with one plain paragraph per line.</summary>
    public string WriteDocx(string name, params string[] lines)
    {
        var path = Path.Combine(Root, name);
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        document.AddMainDocumentPart().Document = new Document(
            new Body(lines.Select(line => new Paragraph(new Run(new Text(line))))));
        return path;
    }

    public void Dispose()
    {
        Provider.Dispose();
        Directory.Delete(Root, true);
    }
}
