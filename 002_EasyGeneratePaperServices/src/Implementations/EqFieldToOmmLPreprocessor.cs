// Filled by issue 7. Placeholder so that the registration in ServiceCollectionExtensions compiles.
using DocumentFormat.OpenXml.Packaging;
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.Services.Implementations;

public sealed class EqFieldToOmmLPreprocessor : IDocxPreprocessor
{
    public string Name => throw new NotImplementedException();

    public int Order => throw new NotImplementedException();

    public bool NeedsProcessing(WordprocessingDocument document) => throw new NotImplementedException();

    public void Process(WordprocessingDocument document, ILogger logger) => throw new NotImplementedException();
}
