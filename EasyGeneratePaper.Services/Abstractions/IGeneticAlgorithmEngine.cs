/*
 * Declares an asynchronous engine that evolves one paper individual from a candidate pool and
 * request, with optional progress reporting and cancellation.
 */
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

public interface IGeneticAlgorithmEngine
{
    Task<IntelligentPaperIndividual> EvolveAsync(
        IntelligentPaperCandidatePool pool,
        IntelligentPaperRequest request,
        IProgress<GeneticAlgorithmProgress>? progress = null,
        CancellationToken ct = default);
}
