/*
 * Reads every work-type definition from the repository. It returns either all their names or the
 * section list of one type, built by splitting that type's stored structure text into lines.
 */
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

public class UniversityRequirementsService : IUniversityRequirementsService
{
    private readonly IWorkTypeRepository _workTypeRepository;

    public UniversityRequirementsService(IWorkTypeRepository workTypeRepository)
    {
        _workTypeRepository = workTypeRepository;
    }

    public async Task<List<string>> GetStructureAsync(string workType, CancellationToken cancellationToken = default)
    {
        var all = await _workTypeRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Matching is exact and case-sensitive. If names repeat, the first definition in
        // repository order wins.
        var workTypeDefinition = all.FirstOrDefault(x => x.Name == workType);

        if (workTypeDefinition is null || string.IsNullOrWhiteSpace(workTypeDefinition.Structure))
            return new List<string>();

        // Each non-blank line becomes one trimmed section. For example, "Intro\r\n\nChapter 1 "
        // yields two items, because TrimEntries strips the \r and spaces and RemoveEmptyEntries
        // then drops the blank line.
        return workTypeDefinition.Structure
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    public async Task<List<string>> GetAvailableTypesAsync(CancellationToken cancellationToken = default)
    {
        var all = await _workTypeRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return all.Select(x => x.Name).ToList();
    }
}
