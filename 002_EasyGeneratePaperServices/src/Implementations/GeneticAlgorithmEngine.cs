// Filled by issue 6. Placeholder so that the registration in ServiceCollectionExtensions compiles.
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Implementations;

public sealed class GeneticAlgorithmEngine : IGeneticAlgorithmEngine
{
    public Task<IntelligentPaperIndividual> EvolveAsync(
        IntelligentPaperCandidatePool pool,
        IntelligentPaperRequest request,
        IProgress<GeneticAlgorithmProgress>? progress = null,
        CancellationToken ct = default)
        => throw new NotImplementedException();
}
