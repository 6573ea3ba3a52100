/*
 * Writes a DOCX file at a path from student, teacher, request and content.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

public interface IDocumentGenerator
{
    void GenerateDocx(string path, Student student, Teacher teacher, WorkRequest request, string content);
}
