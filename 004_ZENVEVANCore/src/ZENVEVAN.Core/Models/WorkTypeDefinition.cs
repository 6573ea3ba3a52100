namespace ZENVEVAN.Core.Models;

/// <summary>Тип работы из справочника (отрицательный Id — локальная запись, ещё не на сервере).</summary>
public class WorkTypeDefinition
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>Структура работы (разделы через перевод строки).</summary>
    public string Structure { get; set; } = string.Empty;
}
