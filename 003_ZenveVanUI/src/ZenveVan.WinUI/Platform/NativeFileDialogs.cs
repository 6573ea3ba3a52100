/*
 * Wraps Windows file pickers behind the app's dialog interface. Each picker is built on the UI
 * thread and bound to the main window handle before it is shown. Filter strings of the form
 * "label|patterns|label|patterns" are parsed into labels and extension lists. The open picker
 * merges all extensions into one flat list, while the save picker keeps one choice per label. The
 * synchronous members block on the async ones and refuse to run on the UI thread.
 */
using ZENVEVAN.Core.Interfaces;
using Windows.Storage.Pickers;

namespace ZenveVan.WinUI.Platform;

/// <summary>Файловые диалоги Windows (FileOpenPicker/FileSavePicker) с окном приложения; фильтр "Подпись|*.ext;*.ext2|...".</summary>
public sealed class NativeFileDialogs : IDialogService
{
    private readonly WindowContext _context;

    public NativeFileDialogs(WindowContext context) => _context = context;

    public string[] OpenFileDialog(string filter, bool multiselect) => Wait(OpenFileDialogAsync(filter, multiselect));

    public string SaveFileDialog(string filter, string defaultFileName) => Wait(SaveFileDialogAsync(filter, defaultFileName));

    public Task<string[]> OpenFileDialogAsync(string filter, bool multiSelect = false, CancellationToken cancellationToken = default) =>
        _context.OnUiAsync(async () =>
        {
            var picker = new FileOpenPicker { ViewMode = PickerViewMode.List, SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            AttachToWindow(picker);
            // Open pickers have no labeled groups, so all extensions are merged; "*" is dropped
            // and restored only if nothing concrete remains, e.g. "Документы|*.docx|Все|*.*"
            // offers only .docx.
            var extensions = Parse(filter).SelectMany(type => type.Extensions).Where(e => e != "*").Distinct().ToList();
            if (extensions.Count == 0) extensions.Add("*");
            foreach (var extension in extensions) picker.FileTypeFilter.Add(extension);
            if (multiSelect)
                return (await picker.PickMultipleFilesAsync().AsTask(cancellationToken)).Select(file => file.Path).ToArray();
            var single = await picker.PickSingleFileAsync().AsTask(cancellationToken);
            // A cancelled pick gives an empty array, never null.
            return single is null ? Array.Empty<string>() : [single.Path];
        });

    public Task<string> SaveFileDialogAsync(string filter, string defaultFileName, CancellationToken cancellationToken = default) =>
        _context.OnUiAsync(async () =>
        {
            // Extension of the suggested name, e.g. "work.docx" gives ".docx"; empty when the name
            // has none.
            var fallback = Path.GetExtension(defaultFileName ?? string.Empty);
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = Path.GetFileNameWithoutExtension(defaultFileName ?? string.Empty)
            };
            AttachToWindow(picker);
            foreach (var (label, extensions) in Parse(filter))
            {
                // Сохранение требует конкретного расширения: "*.*" заменяется расширением предложенного имени.
                var concrete = extensions.Where(e => e != "*").ToList();
                if (concrete.Count == 0 && fallback.Length > 0) concrete.Add(fallback);
                // Duplicate labels keep their first entry, since FileTypeChoices is keyed by
                // label.
                if (concrete.Count > 0 && !picker.FileTypeChoices.ContainsKey(label)) picker.FileTypeChoices.Add(label, concrete);
            }
            // Last resort, so the picker always has at least one choice.
            if (picker.FileTypeChoices.Count == 0) picker.FileTypeChoices.Add("Файл", [fallback.Length > 0 ? fallback : ".bin"]);
            var file = await picker.PickSaveFileAsync().AsTask(cancellationToken);
            // Null when the user cancels.
            return file?.Path;
        });

    private void AttachToWindow(object picker)
    {
        var window = _context.Window ?? throw new InvalidOperationException("Window is unavailable");
        // Throws when no window is set; the handle has to be attached before the picker is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
    }

    /// <summary>"Документы|*.docx;*.pdf|Все файлы|*.*" → (Документы, [.docx, .pdf]), (Все файлы, [*]).</summary>
    private static IEnumerable<(string Label, List<string> Extensions)> Parse(string filter)
    {
        var parts = (filter ?? string.Empty).Split('|');
        // Reads the parts two at a time; a trailing label without patterns is ignored.
        for (var i = 0; i + 1 < parts.Length; i += 2)
            yield return (parts[i].Trim(), parts[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(pattern => pattern.TrimStart('*') is "" or "." or ".*" ? "*" : pattern.TrimStart('*').ToLowerInvariant())
                .ToList());
    }

    /// <summary>Синхронные варианты допустимы только вне UI-потока: UI-поток не может ждать диалог.</summary>
    private T Wait<T>(Task<T> task) =>
        _context.Window?.DispatcherQueue.HasThreadAccess == true
            ? throw new InvalidOperationException("Синхронный файловый диалог в UI-потоке невозможен: используйте асинхронный вариант.")
            : task.GetAwaiter().GetResult();
}
