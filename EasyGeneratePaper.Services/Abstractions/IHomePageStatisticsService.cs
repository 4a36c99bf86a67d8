/*
 * Declares one asynchronous, cancellable query returning the home page statistics DTO.
 */
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

public interface IHomePageStatisticsService
{
    Task<HomePageStatisticsDto> GetStatisticsAsync(CancellationToken ct = default);
}
