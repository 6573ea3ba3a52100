/*
 * Backs a screen for managing two reference lists, teachers and work types, each shown as server
 * records followed by locally stored entries. Selecting a record copies its values into editable
 * fields. The add, update and delete commands validate those fields, write through the local
 * dictionary store and then reload both lists via RefreshAsync. New entries are also queued with
 * the suggestion sync service for moderation. Update and delete work only on records with a
 * negative Id, which IsLocalTeacher and IsLocalWorkType treat as local, and failures are shown to
 * the user through ShowError instead of being rethrown.
 */
#nullable enable
using ZENVEVAN.Core.Errors;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Models.Moderation;
using ZENVEVAN.Core.Security;
using ZenveVan.Desktop.Helpers;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZenveVan.Desktop.ViewModels;

public class DictionariesManagementViewModel : ViewModelBase
{
    private readonly ITeacherRepository _teacherRepository;
    private readonly IWorkTypeRepository _workTypeRepository;
    private readonly ILocalDictionaryStore _localStore;
    private readonly ISuggestionSyncService _syncService;
    private readonly IUserNotificationService _notificationService;

    /// <summary>
    /// RefreshAsync rebuilds both collections from scratch, adding server items first and then the
    /// local entries after them.
    /// </summary>
    public ObservableCollection<Teacher> Teachers { get; } = new();
    public ObservableCollection<WorkTypeDefinition> WorkTypes { get; } = new();

    public System.Collections.Generic.IReadOnlyList<string> UniversityOptions { get; } =
        UniversityCatalog.All;

    public DictionariesManagementViewModel(
        ITeacherRepository teacherRepository,
        IWorkTypeRepository workTypeRepository,
        ILocalDictionaryStore localStore,
        ISuggestionSyncService syncService,
        IUserNotificationService notificationService)
    {
        _teacherRepository = teacherRepository;
        _workTypeRepository = workTypeRepository;
        _localStore = localStore;
        _syncService = syncService;
        _notificationService = notificationService;

        // Add commands have no CanExecute guard because validation happens inside the handlers.
        // The update and delete guards are re-evaluated only when the selection setters call
        // RaiseTeacherCommandStates or RaiseWorkTypeCommandStates.
        AddTeacherCommand = new AsyncRelayCommand(AddTeacherAsync);
        UpdateTeacherCommand = new AsyncRelayCommand(
            UpdateTeacherAsync,
            () => SelectedTeacher != null && IsLocalTeacher(SelectedTeacher));
        DeleteTeacherCommand = new AsyncRelayCommand(
            DeleteTeacherAsync,
            () => SelectedTeacher != null && IsLocalTeacher(SelectedTeacher));

        AddWorkTypeCommand = new AsyncRelayCommand(AddWorkTypeAsync);
        UpdateWorkTypeCommand = new AsyncRelayCommand(
            UpdateWorkTypeAsync,
            () => SelectedWorkType != null && IsLocalWorkType(SelectedWorkType));
        DeleteWorkTypeCommand = new AsyncRelayCommand(
            DeleteWorkTypeAsync,
            () => SelectedWorkType != null && IsLocalWorkType(SelectedWorkType));

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);

        // Starts the initial load without awaiting so the constructor stays synchronous.
        // RefreshAsync catches exceptions from its loading steps, so the discarded task carries no
        // load error.
        _ = RefreshAsync();
    }

    public ICommand AddTeacherCommand { get; }
    public ICommand UpdateTeacherCommand { get; }
    public ICommand DeleteTeacherCommand { get; }
    public ICommand AddWorkTypeCommand { get; }
    public ICommand UpdateWorkTypeCommand { get; }
    public ICommand DeleteWorkTypeCommand { get; }
    public ICommand RefreshCommand { get; }

    private Teacher? _selectedTeacher;
    public Teacher? SelectedTeacher
    {
        get => _selectedTeacher;
        set
        {
            // Fields are copied only when Set reports a change and the new value is non-null.
            // Setting the selection to null leaves the edit fields holding the previous teacher's
            // values.
            if (Set(ref _selectedTeacher, value) && value != null)
            {
                TeacherFullName = value.FullName;
                TeacherPosition = value.Position;
                TeacherFaculty = value.Faculty;
                // A record with a blank University falls back to the same default string the field
                // starts with, so the field is not left empty.
                TeacherUniversity = string.IsNullOrWhiteSpace(value.University)
                    ? "СПбГЭУ"
                    : value.University;
                RaiseTeacherCommandStates();
            }
        }
    }

    private string _teacherFullName = string.Empty;
    public string TeacherFullName
    {
        get => _teacherFullName;
        set => Set(ref _teacherFullName, value);
    }

    private string _teacherPosition = string.Empty;
    public string TeacherPosition
    {
        get => _teacherPosition;
        set => Set(ref _teacherPosition, value);
    }

    private string _teacherFaculty = string.Empty;
    public string TeacherFaculty
    {
        get => _teacherFaculty;
        set => Set(ref _teacherFaculty, value);
    }

    private string _teacherUniversity = "СПбГЭУ";
    public string TeacherUniversity
    {
        get => _teacherUniversity;
        set => Set(ref _teacherUniversity, value);
    }

    private WorkTypeDefinition? _selectedWorkType;
    public WorkTypeDefinition? SelectedWorkType
    {
        get => _selectedWorkType;
        set
        {
            // Follows the same pattern as SelectedTeacher: it copies the name and structure into
            // the edit fields and re-evaluates the update and delete guards.
            if (Set(ref _selectedWorkType, value) && value != null)
            {
                WorkTypeName = value.Name;
                WorkTypeStructure = value.Structure;
                RaiseWorkTypeCommandStates();
            }
        }
    }

    private string _workTypeName = string.Empty;
    public string WorkTypeName
    {
        get => _workTypeName;
        set => Set(ref _workTypeName, value);
    }

    private string _workTypeStructure = string.Empty;
    public string WorkTypeStructure
    {
        get => _workTypeStructure;
        set => Set(ref _workTypeStructure, value);
    }

    public async Task RefreshAsync()
    {
        try
        {
            // Both sources for a list are fetched before that collection is cleared, so a failed
            // fetch leaves the list unchanged. A failure while loading work types happens after
            // Teachers has already been rebuilt, which leaves the teachers fresh and the work
            // types stale.
            var serverTeachers = await _teacherRepository.GetAllAsync();
            var localTeachers = await _localStore.GetLocalTeachersAsync();
            Teachers.Clear();
            foreach (var teacher in serverTeachers)
                Teachers.Add(teacher);
            foreach (var entry in localTeachers)
                Teachers.Add(entry.ToTeacher());

            var serverWorkTypes = await _workTypeRepository.GetAllAsync();
            var localWorkTypes = await _localStore.GetLocalWorkTypesAsync();
            WorkTypes.Clear();
            foreach (var wt in serverWorkTypes)
                WorkTypes.Add(wt);
            foreach (var entry in localWorkTypes)
                WorkTypes.Add(entry.ToWorkType());
        }
        catch (Exception ex)
        {
            ShowError(ex, "загрузка справочников");
        }
    }

    /// <summary>
    /// Validates name, position and faculty in that order and stops at the first failure with a
    /// warning, using a fallback text when the validator gives no message. Only sanitized values
    /// are stored. The selected University is stored without validation.
    /// </summary>
    private async Task AddTeacherAsync()
    {
        var nameResult = ValidationService.ValidateTeacherFullName(TeacherFullName);
        if (!nameResult.IsValid)
        {
            _notificationService.ShowWarning(nameResult.ErrorMessage ?? "Некорректное ФИО.");
            return;
        }

        var positionResult = ValidationService.ValidateTeacherField(TeacherPosition, "Должность");
        if (!positionResult.IsValid)
        {
            _notificationService.ShowWarning(positionResult.ErrorMessage ?? "Некорректная должность.");
            return;
        }

        var facultyResult = ValidationService.ValidateTeacherField(TeacherFaculty, "Факультет");
        if (!facultyResult.IsValid)
        {
            _notificationService.ShowWarning(facultyResult.ErrorMessage ?? "Некорректный факультет.");
            return;
        }

        try
        {
            // The store returns the saved entry, and that returned entry is what gets queued for
            // moderation. The reload then makes the new local record appear in Teachers.
            var entry = await _localStore.AddLocalTeacherAsync(new LocalTeacherEntry
            {
                FullName = nameResult.SanitizedValue,
                Position = positionResult.SanitizedValue,
                Faculty = facultyResult.SanitizedValue,
                University = TeacherUniversity
            });

            await _syncService.EnqueueTeacherSuggestionAsync(entry);
            await RefreshAsync();
            _notificationService.ShowSuccess("Преподаватель добавлен локально и отправлен на модерацию.");
        }
        catch (Exception ex)
        {
            ShowError(ex, "добавление преподавателя");
        }
    }

    /// <summary>
    /// The guard repeats the command's CanExecute condition, so the method does nothing when there
    /// is no local selection. Only the full name can reject the edit with a warning. Position and
    /// faculty are passed through the validator only to take its sanitized value.
    /// </summary>
    private async Task UpdateTeacherAsync()
    {
        if (SelectedTeacher == null || !IsLocalTeacher(SelectedTeacher)) return;

        var nameResult = ValidationService.ValidateTeacherFullName(TeacherFullName);
        if (!nameResult.IsValid)
        {
            _notificationService.ShowWarning(nameResult.ErrorMessage ?? "Некорректное ФИО.");
            return;
        }

        try
        {
            // Reuses the selected teacher's Id as LocalId to address the stored entry and resets
            // UploadStatus to PendingUpload. Unlike AddTeacherAsync, no new moderation suggestion
            // is queued here.
            await _localStore.UpdateLocalTeacherAsync(new LocalTeacherEntry
            {
                LocalId = SelectedTeacher.Id,
                FullName = nameResult.SanitizedValue,
                Position = ValidationService.ValidateTeacherField(TeacherPosition, "Должность").SanitizedValue,
                Faculty = ValidationService.ValidateTeacherField(TeacherFaculty, "Факультет").SanitizedValue,
                University = TeacherUniversity,
                UploadStatus = LocalUploadStatus.PendingUpload
            });
            await RefreshAsync();
            _notificationService.ShowSuccess("Локальная запись обновлена.");
        }
        catch (Exception ex)
        {
            ShowError(ex, "обновление преподавателя");
        }
    }

    /// <summary>
    /// Removes the entry by the selected local Id. The item leaves Teachers through the reload
    /// rather than by being removed from the collection directly.
    /// </summary>
    private async Task DeleteTeacherAsync()
    {
        if (SelectedTeacher == null || !IsLocalTeacher(SelectedTeacher)) return;

        try
        {
            await _localStore.RemoveLocalTeacherAsync(SelectedTeacher.Id);
            await RefreshAsync();
            _notificationService.ShowSuccess("Локальная запись удалена.");
        }
        catch (Exception ex)
        {
            ShowError(ex, "удаление преподавателя");
        }
    }

    /// <summary>
    /// Mirrors AddTeacherAsync for work types. The name and then the structure are validated, the
    /// sanitized values are stored locally, the returned entry is queued for moderation, and both
    /// lists are reloaded.
    /// </summary>
    private async Task AddWorkTypeAsync()
    {
        var nameResult = ValidationService.ValidateWorkTypeName(WorkTypeName);
        if (!nameResult.IsValid)
        {
            _notificationService.ShowWarning(nameResult.ErrorMessage ?? "Некорректное название.");
            return;
        }

        var structureResult = ValidationService.ValidateWorkTypeStructure(WorkTypeStructure);
        if (!structureResult.IsValid)
        {
            _notificationService.ShowWarning(structureResult.ErrorMessage ?? "Некорректная структура.");
            return;
        }

        try
        {
            var entry = await _localStore.AddLocalWorkTypeAsync(new LocalWorkTypeEntry
            {
                Name = nameResult.SanitizedValue,
                Structure = structureResult.SanitizedValue
            });

            await _syncService.EnqueueWorkTypeSuggestionAsync(entry);
            await RefreshAsync();
            _notificationService.ShowSuccess("Тип работы добавлен локально и отправлен на модерацию.");
        }
        catch (Exception ex)
        {
            ShowError(ex, "добавление типа работы");
        }
    }

    /// <summary>
    /// As in UpdateTeacherAsync, only the name can reject the edit. The structure's sanitized value
    /// is used as is, the Id becomes LocalId, and the entry is set back to PendingUpload.
    /// </summary>
    private async Task UpdateWorkTypeAsync()
    {
        if (SelectedWorkType == null || !IsLocalWorkType(SelectedWorkType)) return;

        var nameResult = ValidationService.ValidateWorkTypeName(WorkTypeName);
        if (!nameResult.IsValid)
        {
            _notificationService.ShowWarning(nameResult.ErrorMessage ?? "Некорректное название.");
            return;
        }

        try
        {
            await _localStore.UpdateLocalWorkTypeAsync(new LocalWorkTypeEntry
            {
                LocalId = SelectedWorkType.Id,
                Name = nameResult.SanitizedValue,
                Structure = ValidationService.ValidateWorkTypeStructure(WorkTypeStructure).SanitizedValue,
                UploadStatus = LocalUploadStatus.PendingUpload
            });
            await RefreshAsync();
            _notificationService.ShowSuccess("Локальная запись обновлена.");
        }
        catch (Exception ex)
        {
            ShowError(ex, "обновление типа работы");
        }
    }

    private async Task DeleteWorkTypeAsync()
    {
        if (SelectedWorkType == null || !IsLocalWorkType(SelectedWorkType)) return;

        try
        {
            await _localStore.RemoveLocalWorkTypeAsync(SelectedWorkType.Id);
            await RefreshAsync();
            _notificationService.ShowSuccess("Локальная запись удалена.");
        }
        catch (Exception ex)
        {
            ShowError(ex, "удаление типа работы");
        }
    }

    /// <summary>
    /// A record counts as local only when its Id is negative. For example, Id -3 is local and
    /// editable, while Id 12 is a server record that stays out of the update and delete paths.
    /// </summary>
    private static bool IsLocalTeacher(Teacher teacher) => teacher.Id < 0;
    private static bool IsLocalWorkType(WorkTypeDefinition workType) => workType.Id < 0;

    /// <summary>
    /// Casts back to AsyncRelayCommand because the commands are exposed as ICommand. The
    /// null-conditional call does nothing if a command is of another type.
    /// </summary>
    private void RaiseTeacherCommandStates()
    {
        (UpdateTeacherCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (DeleteTeacherCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private void RaiseWorkTypeCommandStates()
    {
        (UpdateWorkTypeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (DeleteWorkTypeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// UserFacingErrorMapper builds the message from the exception together with the short action
    /// description that each caller passes in.
    /// </summary>
    private void ShowError(Exception ex, string context) =>
        _notificationService.ShowError(UserFacingErrorMapper.ToUserMessage(ex, context));
}
