namespace ZENVEVAN.Core.Interfaces;

/// <summary>Отложенное действие в локальной очереди (kind + параметры в JSON).</summary>
public sealed class OfflineActionEntry
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>Сохранённый набор параметров генерации.</summary>
public sealed class GenerationPreset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public ZENVEVAN.Core.DTO.GenerationRequest Request { get; set; } = new();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
