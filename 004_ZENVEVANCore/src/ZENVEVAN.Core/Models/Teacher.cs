namespace ZENVEVAN.Core.Models;

/// <summary>Преподаватель из справочника (отрицательный Id — локальная запись, ещё не на сервере).</summary>
public class Teacher
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Position { get; set; } = string.Empty;
    public string Faculty { get; set; } = string.Empty;
    public string University { get; set; } = UniversityCatalog.Default;
}
