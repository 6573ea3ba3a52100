/*
 * Declares CRUD over work type definitions: read all, add, update, and delete by id.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>CRUD для справочника видов работ НИР.</summary>
public interface IWorkTypeRepository
{
    Task<IReadOnlyList<WorkTypeDefinition>> GetAllAsync(
        CancellationToken cancellationToken = default);

    Task AddAsync(
        WorkTypeDefinition workType,
        CancellationToken cancellationToken = default);

    Task UpdateAsync(
        WorkTypeDefinition workType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ids here are long, while ITeacherRepository.DeleteAsync takes an int.
    /// </summary>
    Task DeleteAsync(long id, CancellationToken cancellationToken = default);
}
