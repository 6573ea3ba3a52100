/*
 * Builds a preview string from the generated content plus student, teacher and request data.
 */
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

public interface IPreviewService
{
    Task<string> GeneratePreviewAsync(string content, Student student, Teacher teacher, WorkRequest request, CancellationToken cancellationToken = default);
}
