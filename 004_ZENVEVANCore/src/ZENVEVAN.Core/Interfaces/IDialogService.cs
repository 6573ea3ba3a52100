/*
 * File open and save dialogs in both blocking and Task-based forms; open returns an array of
 * paths, and save returns one path.
 */
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces
{
    public interface IDialogService
    {
        string[] OpenFileDialog(string filter, bool multiselect);
        string SaveFileDialog(string filter, string defaultFileName);
        Task<string[]> OpenFileDialogAsync(string filter, bool multiSelect = false, CancellationToken cancellationToken = default);
        Task<string> SaveFileDialogAsync(string filter, string defaultFileName, CancellationToken cancellationToken = default);
    }
}
