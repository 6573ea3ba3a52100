/*
 * Declares CRUD over the teacher directory: read all, add, update, and delete by int id.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>CRUD для справочника преподавателей.</summary>
public interface ITeacherRepository
{
    /// <summary>
    /// university is optional and defaults to null.
    /// </summary>
    Task<IReadOnlyList<Teacher>> GetAllAsync(
        string? university = null,
        CancellationToken cancellationToken = default);

    Task AddAsync(Teacher teacher, CancellationToken cancellationToken = default);

    Task UpdateAsync(Teacher teacher, CancellationToken cancellationToken = default);

    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
