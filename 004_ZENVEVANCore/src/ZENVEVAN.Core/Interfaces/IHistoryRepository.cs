namespace ZENVEVAN.Core.Interfaces;

/// <summary>Полный доступ к истории генераций: чтение и запись.</summary>
public interface IHistoryRepository : IHistoryReadRepository, IHistoryWriteRepository
{
}
