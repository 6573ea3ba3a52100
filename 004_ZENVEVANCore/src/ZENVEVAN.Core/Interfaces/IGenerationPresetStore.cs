/*
 * Stores generation presets: read them all as a read-only list, save a whole preset, or delete one
 * by its Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

public interface IGenerationPresetStore
{
    Task<IReadOnlyList<GenerationPreset>> GetAllAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(GenerationPreset preset, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
