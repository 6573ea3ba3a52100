namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Сервис требований университета к структуре работ.
/// </summary>
public interface IUniversityRequirementsService
{
    #region Методы
    /// <summary>
    /// workType is a plain string; GetAvailableTypesAsync lists the types as strings too.
    /// </summary>
    Task<List<string>> GetStructureAsync(string workType, CancellationToken cancellationToken = default);
    Task<List<string>> GetAvailableTypesAsync(CancellationToken cancellationToken = default);
    #endregion
}
