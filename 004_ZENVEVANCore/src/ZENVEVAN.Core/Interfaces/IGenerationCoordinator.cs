/*
 * Runs generation and cost estimation for one GenerationRequest; progress is reported as ints and
 * comes after the token, so pass it by name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Interfaces;

public interface IGenerationCoordinator
{
    Task<GenerationResult> GenerateAsync(GenerationRequest request, CancellationToken cancellationToken = default, IProgress<int>? progress = null);
    Task<int> EstimateCostAsync(GenerationRequest request, CancellationToken cancellationToken = default);
}
