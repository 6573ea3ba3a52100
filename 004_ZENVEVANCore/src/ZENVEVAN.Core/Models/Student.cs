/*
 * Student data for the title page; all three strings start empty rather than null.
 */
namespace ZENVEVAN.Core.Models;

/// <summary>Данные студента для титульного листа.</summary>
public class Student
{
    public string FullName { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
}
