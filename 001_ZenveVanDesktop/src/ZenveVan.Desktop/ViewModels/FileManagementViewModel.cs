/*
 * Holds the list of attached document paths for a view and enforces the rules from FileLimits:
 * supported extensions only, no duplicates, a maximum file count and a maximum total size. Paths
 * arrive from the open-file dialog or through AddFiles directly, and a running TotalFileSize is
 * kept alongside Files. Every change to Files re-raises the count-based properties, refreshes
 * command states and fires FilesChanged, while UpdateStatus refreshes the size-based properties
 * after each operation. Other code reads the list through GetFilePaths or
 * ExtractTextFromFilesAsync.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Documents;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZenveVan.Desktop.Helpers;

namespace ZenveVan.Desktop.ViewModels
{
    public class FileManagementViewModel : ViewModelBase
    {
        private readonly IDialogService _dialogs;
        private readonly IFileParser _fileParser;
        private readonly ILogger<FileManagementViewModel> _logger;
        private readonly IErrorHandler _errorHandler;
        private readonly IUserNotificationService _notificationService;
        private readonly FileLimits _fileLimits;
        private readonly ISafeLauncherService _safeLauncher;
        /// <summary>
        /// Holds the sum of file sizes, kept in step with Files by AddFiles, RemoveFile and
        /// ClearAllFiles instead of being recomputed from the list.
        /// </summary>
        private long _totalFileSize;

        /// <summary>
        /// Raised from the CollectionChanged handler, so it fires once per added or removed path
        /// and once for a clear.
        /// </summary>
        public event EventHandler? FilesChanged;

        public ObservableCollection<string> Files { get; }

        public FileManagementViewModel(
            IDialogService dialogs,
            IFileParser fileParser,
            ILogger<FileManagementViewModel> logger,
            IErrorHandler errorHandler,
            IUserNotificationService notificationService,
            FileLimits fileLimits,
            ISafeLauncherService safeLauncher)
        {
            _dialogs = dialogs;
            _fileParser = fileParser;
            _logger = logger;
            _errorHandler = errorHandler;
            _notificationService = notificationService;
            _fileLimits = fileLimits;
            _safeLauncher = safeLauncher;
            Files = new ObservableCollection<string>();

            BrowseFilesCommand = new AsyncRelayCommand(BrowseFilesAsync);
            AddFilesCommand = new RelayCommand<System.Collections.Generic.IEnumerable<string>>(AddFiles);
            RemoveFileCommand = new RelayCommand<string>(RemoveFile, CanRemoveFile);
            RemoveSelectedFileCommand = new RelayCommand(RemoveSelectedFile, CanRemoveSelectedFile);
            ClearAllFilesCommand = new RelayCommand(ClearAllFiles, () => Files.Count > 0);
            OpenFileCommand = new RelayCommand<string>(OpenFile, CanOpenFile);
            OpenSelectedFileCommand = new RelayCommand(OpenSelectedFile, CanOpenSelectedFile);

            // This handler runs before AddFiles and RemoveFile update TotalFileSize, so it raises
            // only the count-based properties and leaves the size-based ones to UpdateStatus.
            Files.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(FileCount));
                OnPropertyChanged(nameof(HasFiles));
                OnPropertyChanged(nameof(IsFileLimitExceeded));
                RefreshFileCommands();
                FilesChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        private string? _selectedFile;
        public string? SelectedFile
        {
            get => _selectedFile;
            set
            {
                if (SetProperty(ref _selectedFile, value))
                {
                    RefreshFileCommands();
                }
            }
        }

        public long TotalFileSize
        {
            get => _totalFileSize;
            private set => SetProperty(ref _totalFileSize, value);
        }

        public int FileCount => Files.Count;

        public bool HasFiles => Files.Count > 0;

        /// <summary>
        /// Uses &gt;=, so the limit counts as exceeded as soon as the list is full. With MaxFiles
        /// 10, ten files already report true.
        /// </summary>
        public bool IsFileLimitExceeded => Files.Count >= _fileLimits.MaxFiles;

        public bool IsSizeLimitExceeded => TotalFileSize > _fileLimits.MaxTotalSizeBytes;

        /// <summary>
        /// Integer division by 1048576 bytes per MB truncates the result. For example, 1,572,864
        /// bytes shows as 1 MB, and a 52,428,800-byte limit shows as 50 MB.
        /// </summary>
        public string SizeLimitStatus
        {
            get
            {
                var maxMb = _fileLimits.MaxTotalSizeBytes / 1048576L;
                var currentMb = TotalFileSize / 1048576L;
                return $"{currentMb} MB / {maxMb} MB";
            }
        }

        public ICommand BrowseFilesCommand { get; }
        public ICommand AddFilesCommand { get; }
        public ICommand RemoveFileCommand { get; }
        public ICommand RemoveSelectedFileCommand { get; }
        public ICommand ClearAllFilesCommand { get; }
        public ICommand OpenFileCommand { get; }
        public ICommand OpenSelectedFileCommand { get; }

        public async Task BrowseFilesAsync()
        {
            var files = await _dialogs.OpenFileDialogAsync(
                "Документы (*.docx;*.doc;*.pdf;*.txt;*.md;*.rtf)|*.docx;*.doc;*.pdf;*.txt;*.md;*.rtf|Все файлы (*.*)|*.*",
                multiSelect: true);

            AddFiles(files);
        }

        /// <summary>
        /// Checks each path in order. Missing, unsupported or duplicate files produce a warning and
        /// are skipped, while reaching the count or size limit shows an error and stops the loop,
        /// so later paths in the same batch are not added. The duplicate check uses ordinal string
        /// equality, so the same path in different letter case counts as a separate file.
        /// </summary>
        public void AddFiles(System.Collections.Generic.IEnumerable<string>? files)
        {
            if (files == null)
                return;

            foreach (var file in files)
            {
                if (!File.Exists(file))
                {
                    _notificationService.ShowWarning($"Файл не найден: {Path.GetFileName(file)}");
                    continue;
                }

                var extension = Path.GetExtension(file);
                if (!DocumentAttachConstants.IsSupportedExtension(file))
                {
                    _notificationService.ShowWarning($"Неподдерживаемый формат: {extension}");
                    continue;
                }

                if (Files.Contains(file))
                {
                    _notificationService.ShowWarning($"Файл уже добавлен: {Path.GetFileName(file)}");
                    continue;
                }

                if (Files.Count >= _fileLimits.MaxFiles)
                {
                    _notificationService.ShowError(
                        $"Достигнут лимит файлов ({_fileLimits.MaxFiles})");
                    break;
                }

                // A size that cannot be read counts as 0. For example, with a 10 MB limit and 9 MB
                // attached, a 2 MB file makes 11 MB, which is over 10 MB, so the file is refused
                // and the batch ends.
                var fileSize = GetFileSizeSafe(file);
                if (TotalFileSize + fileSize > _fileLimits.MaxTotalSizeBytes)
                {
                    _notificationService.ShowError(
                        $"Превышен лимит размера файлов ({_fileLimits.MaxTotalSizeBytes / 1048576L} MB)");
                    break;
                }

                Files.Add(file);
                TotalFileSize += fileSize;
            }

            // Runs once after the loop, so the size-based properties reflect the final
            // TotalFileSize.
            UpdateStatus();
        }

        private bool CanRemoveFile(string? filePath) =>
            !string.IsNullOrEmpty(filePath) && Files.Contains(filePath);

        /// <summary>
        /// The size is read from disk again at removal time rather than taken from the value
        /// recorded on add. If the removed path was selected, the selection moves to the first
        /// remaining file, or to null when none remain.
        /// </summary>
        public void RemoveFile(string? filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !Files.Contains(filePath))
                return;

            var fileSize = GetFileSizeSafe(filePath);
            Files.Remove(filePath);
            TotalFileSize -= fileSize;

            if (SelectedFile == filePath)
            {
                SelectedFile = Files.FirstOrDefault();
            }

            UpdateStatus();
        }

        private bool CanRemoveSelectedFile() =>
            !string.IsNullOrEmpty(SelectedFile) && Files.Contains(SelectedFile);

        public void RemoveSelectedFile()
        {
            RemoveFile(SelectedFile);
        }

        public void ClearAllFiles()
        {
            Files.Clear();
            TotalFileSize = 0;
            SelectedFile = null;
            UpdateStatus();
        }

        /// <summary>
        /// Existence is checked on disk whenever this runs, so a file deleted externally makes it
        /// false even though the path stays in Files.
        /// </summary>
        private bool CanOpenFile(string? filePath) =>
            !string.IsNullOrEmpty(filePath) && File.Exists(filePath);

        /// <summary>
        /// Errors from the launcher are logged and handed to the error handler instead of
        /// propagating to the command.
        /// </summary>
        public void OpenFile(string? filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            try
            {
                _safeLauncher.OpenUserFile(filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка открытия файла");
                _errorHandler.Handle(ex, "открытие файла");
            }
        }

        private bool CanOpenSelectedFile() => CanOpenFile(SelectedFile);

        public void OpenSelectedFile()
        {
            OpenFile(SelectedFile);
        }

        /// <summary>
        /// Each file becomes a section headed by its name. Whitespace-only text is dropped, and a
        /// file whose parsing throws gets a placeholder section, so one failing file does not stop
        /// the rest. For example, a.txt containing x followed by a failing b.pdf gives the a.txt
        /// section and then the b.pdf placeholder, joined by a newline.
        /// </summary>
        public async Task<string> ExtractTextFromFilesAsync()
        {
            if (!HasFiles)
                return string.Empty;

            try
            {
                var extractedTexts = new System.Collections.Generic.List<string>();

                foreach (var filePath in Files)
                {
                    try
                    {
                        var text = await _fileParser.ExtractTextAsync(filePath);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            extractedTexts.Add($"=== {Path.GetFileName(filePath)} ===\n{text}\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Не удалось извлечь текст из файла {FilePath}", filePath);
                        extractedTexts.Add($"=== {Path.GetFileName(filePath)} ===\n[Не удалось извлечь текст из файла.]\n");
                    }
                }

                return string.Join("\n", extractedTexts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка извлечения текста из файлов");
                return "[Не удалось извлечь текст из вложенных файлов.]";
            }
        }

        /// <summary>
        /// Returns a new list, so callers can keep or change it without affecting Files.
        /// </summary>
        public System.Collections.Generic.List<string> GetFilePaths()
        {
            return Files.ToList();
        }

        private void UpdateStatus()
        {
            OnPropertyChanged(nameof(FileCount));
            OnPropertyChanged(nameof(HasFiles));
            OnPropertyChanged(nameof(IsFileLimitExceeded));
            OnPropertyChanged(nameof(IsSizeLimitExceeded));
            OnPropertyChanged(nameof(SizeLimitStatus));
        }

        private void RefreshFileCommands()
        {
            (ClearAllFilesCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RemoveFileCommand as RelayCommand<string>)?.RaiseCanExecuteChanged();
            (RemoveSelectedFileCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (OpenFileCommand as RelayCommand<string>)?.RaiseCanExecuteChanged();
            (OpenSelectedFileCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Any exception from FileInfo, for example for a missing file, yields 0, so the size
        /// bookkeeping does not throw.
        /// </summary>
        private static long GetFileSizeSafe(string filePath)
        {
            try
            {
                return new FileInfo(filePath).Length;
            }
            catch
            {
                return 0;
            }
        }
    }
}
