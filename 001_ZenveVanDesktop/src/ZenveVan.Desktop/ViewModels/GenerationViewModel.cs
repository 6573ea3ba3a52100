/*
 * Drives the new-work window: form properties feed a GenerationRequest that is priced, sent to
 * IWorkflowOrchestrator, turned into a DOCX and then reviewed, saved or exported. Each form setter
 * goes through SetForm, which bumps a form version, schedules a debounced cost estimate and
 * re-queries every command through Refresh. A successful generation records the request, the
 * student/teacher/work snapshot and the form version. Saves use that snapshot, and the primary
 * action switches to saving until the form changes. Fragment regeneration and review actions work
 * on the server history id of the last result, and locally kept fragment versions allow undo.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Documents;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Errors;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Services;
using ZENVEVAN.Infrastructure.Documents;
using ZENVEVAN.Infrastructure.Export;
using ZENVEVAN.Infrastructure.FileParsing;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.Services;

namespace ZenveVan.Desktop.ViewModels;

/// <summary>
/// Окно «Новая работа»: форма запроса, материалы, оценка, генерация с прогрессом и отменой,
/// замечания проверки, перегенерация фрагмента, сохранение и ZIP. Историю пишет сервер
/// (GenerationResult.GenerationId — id записи истории), поэтому здесь она не сохраняется.
/// </summary>
public sealed class GenerationViewModel : ViewModelBase, IDisposable
{
    private const string FragmentInstruction = "Улучши формулировки фрагмента, сохранив смысл, термины, ссылки и академический стиль.";
    private const string MaterialFilter = "Документы (*.docx;*.pdf;*.txt;*.md;*.rtf)|*.docx;*.pdf;*.txt;*.md;*.rtf";

    private readonly IWorkflowOrchestrator _workflow;
    private readonly IGenerationRequestValidator _validator;
    private readonly IWorkTypeRepository _workTypeRepository;
    private readonly ITeacherRepository _teacherRepository;
    private readonly ILocalDictionaryStore _localStore;
    private readonly FileManagementViewModel _files;
    private readonly GenerationAttachmentReader _attachments;
    private readonly IFileParser _parser;
    private readonly IDialogService _dialogs;
    private readonly IGenerationReviewClient _reviewClient;
    private readonly IGenerationExportCoordinator _export;
    private readonly IPreviewUiService _preview;
    private readonly IDesktopDialogs _desktopDialogs;
    private readonly ICompletedWorkDownloads _downloads;
    private readonly SessionBallotBalance _balance;
    private readonly ISettingsPersistence _settings;
    private readonly ITempFileManager _tempFiles;
    private readonly IUserNotificationService _notifications;
    private readonly ILogger<GenerationViewModel> _logger;
    /// <summary>
    /// Holds the university and title-page fields. SelectedUniversity and the Custom* properties
    /// edit it directly, and it is applied to each built request and work.
    /// </summary>
    private readonly UniversityTitlePageSettings _university = UniversityTitlePageSettings.WelreRioDefault();
    /// <summary>
    /// Holds the pre-fragment versions: pushed before each fragment result is applied, cleared by a
    /// full generation or NewWork, popped by UndoFragment.
    /// </summary>
    private readonly FragmentVersionHistory _versions = new();
    /// <summary>
    /// Holds the server and local work-type definitions from the last load; BuildRequestAsync reads
    /// the selected type's structure from here.
    /// </summary>
    private readonly List<WorkTypeDefinition> _workTypeDefinitions = [];

    /// <summary>
    /// Cancellation sources for generation, attachment reading and the debounced estimate; Dispose
    /// cancels all three.
    /// </summary>
    private CancellationTokenSource? _generationCts, _materialCts, _estimateCts;
    /// <summary>
    /// _formVersion counts form edits, and _resultFormVersion copies it when a result is applied.
    /// They start at 0 and -1, so no result matches before the first generation. _inFlight is
    /// passed by reference to GenerationCommandGates.TryBegin and End.
    /// </summary>
    private int _inFlight, _formVersion, _resultFormVersion = -1, _selectionStart, _selectionLength, _resultHistoryId, _ballotBalance;
    private int? _estimatedCost;
    private bool _isGenerating, _reviewBusy, _insufficientBalance, _includeTopic = true;
    private string _selectedWorkType = "", _workTypeLoadError = "", _theme = "", _discipline = "", _studentFullName = "", _studentGroup = "",
        _studentDirection = "", _requestText = "", _practiceKind = "", _practiceOrganization = "", _manualTeacherName = "", _manualTeacherPosition = "",
        _teacherSearchText = "", _teacherLoadError = "", _materialStatus = "", _sampleProfile = "", _requirementsText = "", _targetCharacterText = "",
        _selectedTemplate = "Стандартный", _estimatedCostHint = "Стоимость рассчитается после заполнения темы.", _reviewRepairQuoteStatus = "",
        _generationStatus = "", _resultPaymentStatus = "", _reviewStatus = "", _generatedText = "";
    private GenerationTierChoice _selectedTier;
    private GenerationVolumeChoice _selectedVolume = GenerationVolumeChoice.All[0];
    private ExportFormat _selectedExportFormat = ExportFormat.Docx;
    private Teacher? _selectedTeacher;
    private GenerationReview? _review;
    private GenerationReviewMutation? _lastMutation;
    private GenerationRequest? _lastRequest;
    private GenerationCompletionStatus? _lastCompletion;
    private FileGenerationStatus? _fileStatus;
    /// <summary>
    /// The student, teacher and work captured when a full generation succeeds; DOCX building and
    /// saving prefer it over the live form.
    /// </summary>
    private (Student Student, Teacher Teacher, WorkRequest Work)? _resultContext;
    /// <summary>
    /// The cached temp DOCX path and the text it was built from; EnsureDocxAsync reuses the file
    /// only while that text equals the current result.
    /// </summary>
    private string? _docxPath, _docxText;
    private Guid[] _sourceDocumentIds = [];
    private Guid? _scientificWorkspaceId;

    public GenerationViewModel(
        IWorkflowOrchestrator workflow, IGenerationRequestValidator validator, IWorkTypeRepository workTypeRepository,
        ITeacherRepository teacherRepository, ILocalDictionaryStore localStore, FileManagementViewModel files,
        GenerationAttachmentReader attachments, IFileParser parser, IDialogService dialogs, IGenerationReviewClient reviewClient,
        IGenerationExportCoordinator export, IPreviewUiService preview, IDesktopDialogs desktopDialogs, ICompletedWorkDownloads downloads,
        SessionBallotBalance balance, ITemplateService templates, ISettingsPersistence settings, ITempFileManager tempFiles,
        IUserNotificationService notifications, ILogger<GenerationViewModel> logger)
    {
        (_workflow, _validator, _workTypeRepository, _teacherRepository, _localStore, _files, _attachments, _parser, _dialogs) =
            (workflow, validator, workTypeRepository, teacherRepository, localStore, files, attachments, parser, dialogs);
        (_reviewClient, _export, _preview, _desktopDialogs, _downloads, _balance, _settings, _tempFiles, _notifications, _logger) =
            (reviewClient, export, preview, desktopDialogs, downloads, balance, settings, tempFiles, notifications, logger);
        // The recommended tier is preselected, otherwise the first one. An empty template list
        // falls back to a single default name, so Templates[0] below exists.
        _selectedTier = GenerationTiers.FirstOrDefault(t => t.Recommended) ?? GenerationTiers[0];
        Templates = templates.GetAvailableTemplates() is { Count: > 0 } list ? list : ["Стандартный"];
        _selectedTemplate = Templates.Contains(_selectedTemplate) ? _selectedTemplate : Templates[0];

        GenerateCommand = new AsyncRelayCommand(GenerateAsync, () => CanGenerate);
        // Regeneration clones the last full request, so the run cannot alter the stored copy. The
        // gate keeps the command disabled until _lastRequest is set.
        RegenerateCommand = new AsyncRelayCommand(() => RunGenerationAsync(Clone(_lastRequest!)),
            () => GenerationCommandGates.CanRegenerate(_lastRequest is not null, IsGenerating || ReviewBusy));
        CancelCommand = new RelayCommand(Cancel, () => IsGenerating);
        NewWorkCommand = new RelayCommand(NewWork, () => !IsGenerating && !ReviewBusy);
        RefreshGenerationStateCommand = new AsyncRelayCommand(RefreshGenerationStateAsync, () => !IsGenerating);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => HasResult && !IsGenerating);
        OpenDocxCommand = new AsyncRelayCommand(OpenDocxAsync, () => HasResult && !IsGenerating);
        ExportToZipCommand = new AsyncRelayCommand(ExportToZipAsync, () => HasResult && !IsGenerating);
        ShowGenerationStatusCommand = new AsyncRelayCommand(() => _desktopDialogs.ShowGenerationStatusAsync(_lastCompletion!), () => _lastCompletion is not null);
        RegenerateFragmentCommand = new AsyncRelayCommand(RegenerateFragmentAsync, () => CanRegenerateFragment);
        UndoFragmentCommand = new RelayCommand(UndoFragment, () => _versions.CanUndo && !IsGenerating && !ReviewBusy);
        // Both attach commands stay disabled while _materialCts is non-null, which is exactly
        // while ReadMaterialAsync is reading; CancelMaterialCommand is enabled for the same
        // window.
        AttachRequirementsCommand = new AsyncRelayCommand(() => ReadMaterialAsync(requirements: true), () => _materialCts is null && !IsGenerating);
        AttachSampleCommand = new AsyncRelayCommand(() => ReadMaterialAsync(requirements: false), () => _materialCts is null && !IsGenerating);
        CancelMaterialCommand = new RelayCommand(() => _materialCts?.Cancel(), () => _materialCts is not null);

        // A changed attachment list counts as a form edit, so the hint updates and a new estimate
        // is scheduled.
        _files.FilesChanged += (_, _) => { OnPropertyChanged(nameof(AttachmentHint)); FormChanged(); };
        _balance.PropertyChanged += (_, e) =>
        {
            // Only changes to Available are copied into BallotBalance, and the copy is queued
            // through UiThread.BeginInvoke.
            if (e.PropertyName == nameof(SessionBalanceState.Available)) UiThread.BeginInvoke(() => BallotBalance = _balance.Available);
        };
        _ballotBalance = _balance.Available;
        // Started without awaiting; callers can await InitializationTask to know when settings,
        // dictionaries and balance are loaded.
        InitializationTask = InitializeAsync();
    }

    public Task InitializationTask { get; }

    #region Форма
    public ObservableCollection<string> WorkTypes { get; } = [];
    public ObservableCollection<Teacher> Teachers { get; } = [];
    public ObservableCollection<Teacher> TeachersView { get; } = [];
    public IReadOnlyList<GenerationTierChoice> GenerationTiers => GenerationTierChoice.All;
    public IReadOnlyList<GenerationVolumeChoice> GenerationVolumes => GenerationVolumeChoice.All;
    public IReadOnlyList<string> UniversityOptions => UniversityCatalog.All;
    public IReadOnlyList<ExportFormat> ExportFormats { get; } = [ExportFormat.Docx, ExportFormat.Pdf, ExportFormat.Markdown];
    public IReadOnlyList<string> Templates { get; }

    public string SelectedWorkType
    {
        get => _selectedWorkType;
        set
        {
            value ??= "";
            // A value missing from WorkTypes is added first, so a selector bound to the list can
            // show it.
            if (value.Length > 0 && !WorkTypes.Contains(value)) WorkTypes.Add(value);
            if (!SetForm(ref _selectedWorkType, value)) return;
            OnPropertyChanged(nameof(ShowPracticeFields));
            OnPropertyChanged(nameof(ShowMainField));
            OnPropertyChanged(nameof(MainFieldLabel));
        }
    }

    public string WorkTypeLoadError { get => _workTypeLoadError; private set => Set(ref _workTypeLoadError, value); }
    public bool ShowPracticeFields => WorkInputProfile.For(_selectedWorkType).ShowPracticeFields;
    /// <summary>
    /// For practice work types, the theme field is shown only once the theme has text.
    /// </summary>
    public bool ShowMainField => !ShowPracticeFields || !string.IsNullOrWhiteSpace(_theme);
    public string MainFieldLabel => string.IsNullOrWhiteSpace(_selectedWorkType) ? "Тема работы" : $"Тема · {_selectedWorkType}";
    public string Theme { get => _theme; set => SetForm(ref _theme, value ?? ""); }
    public string Discipline { get => _discipline; set => SetForm(ref _discipline, value ?? ""); }
    public string StudentFullName { get => _studentFullName; set => SetForm(ref _studentFullName, value ?? ""); }
    public string StudentGroup { get => _studentGroup; set => SetForm(ref _studentGroup, value ?? ""); }
    public string StudentDirection { get => _studentDirection; set => SetForm(ref _studentDirection, value ?? ""); }
    public string RequestText { get => _requestText; set => SetForm(ref _requestText, value ?? ""); }
    public string PracticeKind { get => _practiceKind; set => SetForm(ref _practiceKind, value ?? ""); }
    public string PracticeOrganization { get => _practiceOrganization; set => SetForm(ref _practiceOrganization, value ?? ""); }
    public GenerationTierChoice SelectedGenerationTier { get => _selectedTier; set => SetForm(ref _selectedTier, value ?? _selectedTier); }
    public GenerationVolumeChoice SelectedVolume { get => _selectedVolume; set => SetForm(ref _selectedVolume, value ?? _selectedVolume); }
    public string TargetCharacterText { get => _targetCharacterText; set => SetForm(ref _targetCharacterText, value?.Trim() ?? ""); }
    public ExportFormat SelectedExportFormat { get => _selectedExportFormat; set => Set(ref _selectedExportFormat, value); }
    public string SelectedTemplate { get => _selectedTemplate; set => SetForm(ref _selectedTemplate, value ?? _selectedTemplate); }
    public bool IncludeTopicOnTitlePage { get => _includeTopic; set => SetForm(ref _includeTopic, value); }

    public string SelectedUniversity
    {
        get => _university.SelectedUniversity;
        set
        {
            if (string.IsNullOrWhiteSpace(value) || value == _university.SelectedUniversity) return;
            _university.SelectedUniversity = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsOtherUniversity));
            OnPropertyChanged(nameof(IsWelreRioUniversity));
            FormChanged();
        }
    }

    public bool IsOtherUniversity => _university.IsOtherUniversity;
    public bool IsWelreRioUniversity => _university.IsWelreRioUniversity;
    public string CustomUniversityName { get => _university.UniversityName; set { _university.UniversityName = value ?? ""; OnPropertyChanged(); FormChanged(); } }
    public string CustomFacultyName { get => _university.FacultyName; set { _university.FacultyName = value ?? ""; OnPropertyChanged(); FormChanged(); } }
    public string CustomCity { get => _university.City; set { _university.City = value ?? ""; OnPropertyChanged(); FormChanged(); } }
    public string ManualTeacherName { get => _manualTeacherName; set => SetForm(ref _manualTeacherName, value ?? ""); }
    public string ManualTeacherPosition { get => _manualTeacherPosition; set => SetForm(ref _manualTeacherPosition, value ?? ""); }

    public string TeacherSearchText
    {
        get => _teacherSearchText;
        set
        {
            if (!Set(ref _teacherSearchText, value ?? "")) return;
            // Typing text that no longer matches the selected teacher's name, ignoring case, drops
            // the selection. The search text itself uses Set rather than SetForm, so only the
            // selection change counts as a form edit.
            if (_selectedTeacher is not null && !string.Equals(_selectedTeacher.FullName, _teacherSearchText, StringComparison.OrdinalIgnoreCase))
                SelectedTeacher = null;
            FilterTeachers();
        }
    }

    public Teacher? SelectedTeacher
    {
        get => _selectedTeacher;
        set
        {
            if (!SetForm(ref _selectedTeacher, value)) return;
            // Copies the name into the search box. The two then match, so the TeacherSearchText
            // setter does not clear the selection again.
            if (value is not null) TeacherSearchText = value.FullName;
        }
    }

    public string TeacherLoadError { get => _teacherLoadError; private set => Set(ref _teacherLoadError, value); }
    #endregion

    #region Материалы и источники
    public Guid[] SourceDocumentIds
    {
        get => _sourceDocumentIds;
        set { if (SetForm(ref _sourceDocumentIds, value ?? [])) OnPropertyChanged(nameof(LibrarySelectionSummary)); }
    }

    public Guid? ScientificWorkspaceId
    {
        get => _scientificWorkspaceId;
        set { if (SetForm(ref _scientificWorkspaceId, value)) OnPropertyChanged(nameof(LibrarySelectionSummary)); }
    }

    /// <summary>
    /// Example: two source ids and no workspace give the count text with n = 2; an empty array with
    /// a workspace id gives the workspace-only text.
    /// </summary>
    public string LibrarySelectionSummary =>
        (_sourceDocumentIds.Length, _scientificWorkspaceId) switch
        {
            (0, null) => "Источники библиотеки не выбраны.",
            (var n, null) => $"Выбрано источников библиотеки: {n}.",
            (0, _) => "Выбран набор научных источников.",
            (var n, _) => $"Выбрано источников библиотеки: {n}; выбран набор научных источников."
        };

    public string AttachmentHint => _files.HasFiles
        ? $"Прикреплено файлов: {_files.FileCount}. Их текст будет учтён при оценке и генерации."
        : "Можно прикрепить до 10 файлов (DOCX, PDF, TXT, MD, RTF) общим объёмом до 10 МБ.";

    public string MaterialStatus { get => _materialStatus; private set => Set(ref _materialStatus, value); }
    /// <summary>
    /// SampleProfile uses SetForm, so a newly parsed sample triggers a new estimate; MaterialStatus
    /// does not.
    /// </summary>
    public string SampleProfile { get => _sampleProfile; private set => SetForm(ref _sampleProfile, value); }
    #endregion

    #region Стоимость, статус и результат
    public int BallotBalance
    {
        get => _ballotBalance;
        // Balance changes re-evaluate NeedsBallotPurchase and the command states through Refresh.
        private set { if (Set(ref _ballotBalance, value)) Refresh(); }
    }

    public string EstimatedCostHint { get => _estimatedCostHint; private set => Set(ref _estimatedCostHint, value); }
    public string EstimatedCostSummary => _estimatedCost is { } cost ? $"≈ {cost} балл(ов)" : "—";
    public string ReviewRepairQuoteStatus { get => _reviewRepairQuoteStatus; private set => Set(ref _reviewRepairQuoteStatus, value); }
    public string GenerationStatus { get => _generationStatus; private set => Set(ref _generationStatus, value); }
    public string ResultPaymentStatus { get => _resultPaymentStatus; private set => Set(ref _resultPaymentStatus, value); }
    public string ReviewStatus { get => _reviewStatus; private set => Set(ref _reviewStatus, value); }
    public FileGenerationStatus? FileStatus { get => _fileStatus; private set => Set(ref _fileStatus, value); }
    public GenerationReview? Review { get => _review; private set => Set(ref _review, value); }
    public int ResultHistoryId { get => _resultHistoryId; private set => Set(ref _resultHistoryId, value); }

    public string GeneratedText
    {
        get => _generatedText;
        private set { if (Set(ref _generatedText, value ?? "")) Refresh(); }
    }

    /// <summary>
    /// A result made only of whitespace counts as no result.
    /// </summary>
    public bool HasResult => !string.IsNullOrWhiteSpace(_generatedText);

    public bool IsGenerating
    {
        get => _isGenerating;
        private set { if (Set(ref _isGenerating, value)) Refresh(); }
    }

    public bool ReviewBusy
    {
        get => _reviewBusy;
        private set { if (Set(ref _reviewBusy, value)) Refresh(); }
    }

    /// <summary>Результат получен, а форма с тех пор не менялась: главная кнопка сохраняет, а не генерирует заново.</summary>
    public bool UseSavePrimaryAction => HasResult && !IsGenerating && _formVersion == _resultFormVersion;

    /// <summary>Баллов не хватает на оценённую генерацию (или сервер ответил insufficient_balance): нужно пополнить баланс.</summary>
    public bool NeedsBallotPurchase => !IsGenerating && !UseSavePrimaryAction &&
        (_insufficientBalance || (_estimatedCost is > 0 && !_balance.Failed && BallotBalance < _estimatedCost));

    /// <summary>
    /// The check is delegated to WorkInputProfile for the selected type, which receives the theme,
    /// practice kind and practice organization.
    /// </summary>
    private bool HasTheme => WorkInputProfile.For(_selectedWorkType).HasRequiredInput(Theme, PracticeKind, PracticeOrganization);
    /// <summary>
    /// When IsOtherUniversity is true a typed teacher name is required; otherwise a teacher must be
    /// picked from the list.
    /// </summary>
    private bool TeacherOk => IsOtherUniversity ? !string.IsNullOrWhiteSpace(ManualTeacherName) : SelectedTeacher is not null;

    private bool CanGenerate => GenerationCommandGates.CanGenerate(IsGenerating || ReviewBusy, !NeedsBallotPurchase, HasTheme,
        !string.IsNullOrWhiteSpace(StudentFullName), TeacherOk);

    /// <summary>
    /// The selection must be 20 to 12 000 characters long and lie inside the current text. Example:
    /// with a 500-character text, start 480 and length 30 end at 510, which is rejected.
    /// </summary>
    private bool CanRegenerateFragment => !IsGenerating && !ReviewBusy && ResultHistoryId > 0 && _selectionLength is >= 20 and <= 12_000
        && _selectionStart >= 0 && _selectionStart + _selectionLength <= _generatedText.Length;
    #endregion

    #region Команды
    public ICommand GenerateCommand { get; }
    public ICommand RegenerateCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand NewWorkCommand { get; }
    public ICommand RefreshGenerationStateCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand OpenDocxCommand { get; }
    public ICommand ExportToZipCommand { get; }
    public ICommand ShowGenerationStatusCommand { get; }
    public ICommand RegenerateFragmentCommand { get; }
    public ICommand UndoFragmentCommand { get; }
    public ICommand AttachRequirementsCommand { get; }
    public ICommand AttachSampleCommand { get; }
    public ICommand CancelMaterialCommand { get; }
    #endregion

    private async Task InitializeAsync()
    {
        // Restores the student fields saved by the last GenerateAsync. Each assignment goes
        // through SetForm and so schedules an estimate.
        StudentFullName = _settings.Get<string>("StudentFullName", null) ?? "";
        StudentGroup = _settings.Get<string>("StudentGroup", null) ?? "";
        StudentDirection = _settings.Get<string>("StudentDirection", null) ?? "";
        await LoadDictionariesAsync();
        // A failed balance refresh is only logged, and BallotBalance still takes whatever
        // Available holds.
        try { await _balance.RefreshAsync(); } catch (Exception ex) { _logger.LogWarning(ex, "Баланс не загружен"); }
        BallotBalance = _balance.Available;
    }

    /// <summary>Типы работ и преподаватели с сервера плюс локальные записи, ещё не принятые модератором.</summary>
    private async Task LoadDictionariesAsync()
    {
        // Work types and teachers load in separate try blocks, so a failure in one still lets the
        // other fill in and set its own error text.
        try
        {
            var server = await _workTypeRepository.GetAllAsync();
            var local = await _localStore.GetLocalWorkTypesAsync();
            _workTypeDefinitions.Clear();
            _workTypeDefinitions.AddRange(server.Concat(local.Select(x => x.ToWorkType())));
            // WorkTypes is only appended to, never cleared. Names that are blank or already
            // present are skipped, so reloading does not duplicate entries.
            foreach (var name in _workTypeDefinitions.Select(x => x.Name).Where(x => !string.IsNullOrWhiteSpace(x) && !WorkTypes.Contains(x)))
                WorkTypes.Add(name);
            // The first type is auto-selected only when nothing is selected yet.
            if (string.IsNullOrEmpty(SelectedWorkType) && WorkTypes.Count > 0) SelectedWorkType = WorkTypes[0];
            WorkTypeLoadError = WorkTypes.Count == 0 ? "Справочник типов работ пуст. Добавьте тип во вкладке «Справочники»." : "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Типы работ не загружены");
            WorkTypeLoadError = "Не удалось загрузить типы работ: " + UserFacingErrorMapper.ToUserMessage(ex);
        }

        try
        {
            var server = await _teacherRepository.GetAllAsync(UniversityCatalog.WelreRio);
            var local = await _localStore.GetLocalTeachersAsync();
            Teachers.Clear();
            // Local teachers are added only when their university matches the same catalog entry
            // the server query uses.
            foreach (var teacher in server.Concat(local.Where(x => UniversityCatalog.IsWelreRio(x.University)).Select(x => x.ToTeacher())))
                Teachers.Add(teacher);
            FilterTeachers();
            TeacherLoadError = Teachers.Count == 0 ? "Список преподавателей пуст. Добавьте преподавателя во вкладке «Справочники»." : "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Преподаватели не загружены");
            TeacherLoadError = "Не удалось загрузить преподавателей: " + UserFacingErrorMapper.ToUserMessage(ex);
        }
    }

    private void FilterTeachers()
    {
        var query = _teacherSearchText.Trim();
        TeachersView.Clear();
        // Matches a case-insensitive substring of the full name, capped at 50 entries; an empty
        // query lists the first 50 teachers.
        foreach (var teacher in Teachers.Where(t => query.Length == 0 || t.FullName.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(50))
            TeachersView.Add(teacher);
    }

    private async Task RefreshGenerationStateAsync()
    {
        // Dictionaries are reloaded only when one of the lists is empty, for example after a
        // failed first load.
        if (WorkTypes.Count == 0 || Teachers.Count == 0) await LoadDictionariesAsync();
        try { await _balance.RefreshAsync(); } catch (Exception ex) { _logger.LogWarning(ex, "Баланс не обновлён"); }
        BallotBalance = _balance.Available;
        // Clears the server-reported shortage flag, so the estimate and the current balance decide
        // NeedsBallotPurchase again.
        _insufficientBalance = false;
        await EstimateAsync(CancellationToken.None);
    }

    #region Запрос
    private Student CurrentStudent() => new() { FullName = StudentFullName.Trim(), Group = StudentGroup.Trim(), Direction = StudentDirection.Trim() };

    /// <summary>
    /// The picked teacher is used only when IsOtherUniversity is false; otherwise a teacher is
    /// built from the manual and custom fields.
    /// </summary>
    private Teacher CurrentTeacher() => !IsOtherUniversity && SelectedTeacher is { } teacher
        ? teacher
        : new Teacher { FullName = ManualTeacherName.Trim(), Position = ManualTeacherPosition.Trim(), Faculty = CustomFacultyName.Trim(), University = CustomUniversityName.Trim() };

    /// <summary>
    /// For a practice type with an empty theme, the theme becomes a fixed prefix followed by the
    /// trimmed practice kind.
    /// </summary>
    private string EffectiveTheme => !string.IsNullOrWhiteSpace(Theme) || !ShowPracticeFields ? Theme.Trim() : $"Отчёт по практике: {PracticeKind.Trim()}";

    private WorkRequest CurrentWork()
    {
        var work = new WorkRequest
        {
            WorkType = SelectedWorkType, Discipline = Discipline.Trim(), Theme = EffectiveTheme, RequestText = RequestText.Trim(),
            PracticeKind = PracticeKind.Trim(), PracticeOrganization = PracticeOrganization.Trim(),
            IncludeTopicOnTitlePage = IncludeTopicOnTitlePage,
        };
        _university.ApplyToWorkRequest(work);
        return work;
    }

    /// <summary>Собирает запрос из формы и читает вложения; null и сообщение — если запрос нельзя отправить.</summary>
    private async Task<(GenerationRequest? Request, string Error)> BuildRequestAsync(CancellationToken token)
    {
        var teacher = CurrentTeacher();
        var student = CurrentStudent();
        // Only a definition with a negative Id supplies a structure, which is passed on as
        // AdditionalInfo.
        var structure = _workTypeDefinitions.FirstOrDefault(x => x.Name == SelectedWorkType && x.Id < 0)?.Structure;
        var request = new GenerationRequest
        {
            Operation = GenerationOperation.FullWork, GenerationTier = SelectedGenerationTier.Tier, WorkType = SelectedWorkType,
            Theme = EffectiveTheme, Discipline = Discipline.Trim(), RequestText = RequestText.Trim(), TemplateName = SelectedTemplate,
            SelectedExportFormat = SelectedExportFormat, PracticeKind = PracticeKind.Trim(), PracticeOrganization = PracticeOrganization.Trim(),
            StudentName = student.FullName, StudentGroup = student.Group, StudentDirection = student.Direction,
            TeacherName = teacher.FullName, TeacherPosition = teacher.Position, TeacherFaculty = teacher.Faculty,
            AdditionalInfo = string.IsNullOrWhiteSpace(structure) ? "" : "Структура работы:\n" + structure,
            RequirementsText = _requirementsText, SampleProfile = SampleProfile, SourceDocumentIds = [.. SourceDocumentIds],
            ScientificWorkspaceId = ScientificWorkspaceId, IncludeTopicOnTitlePage = IncludeTopicOnTitlePage,
            SourceFiles = [.. _files.Files.Select(f => Path.GetFileName(f))],
        };
        _university.ApplyToGenerationRequest(request);
        // A parsable character target takes precedence; otherwise the page count of the selected
        // volume is sent.
        var characters = GenerationVolumeRequirements.ParseCharacterTarget(TargetCharacterText);
        if (characters is not null) request.TargetCharacters = characters;
        else request.TargetPages = SelectedVolume.Pages;
        // Cheap checks run first (volume, then the validator), so attachments are read only for a
        // request that passes them.
        var volumeError = GenerationVolumeRequirements.InvalidReason(request);
        if (volumeError is not null) return (null, volumeError);
        if (!_validator.Validate(request, out var error)) return (null, error);
        if (_files.HasFiles)
        {
            var texts = await _attachments.ReadAsync([.. _files.Files], token);
            // Each text is prefixed by a header with its file name, and the blocks are separated
            // by a blank line. Zip pairs files and texts by position and stops at the shorter
            // sequence.
            request.MaterialText = string.Join("\n\n", _files.Files.Zip(texts, (path, text) => $"--- {Path.GetFileName(path)} ---\n{text}"));
        }
        // Size is checked only after the attachments are read, since the material text is not
        // known before then.
        if (!GenerationMaterialLimits.Fits(request.MaterialText, request.RequirementsText)) return (null, GenerationMaterialLimits.SizeError);
        return (request, "");
    }

    /// <summary>
    /// Makes a deep copy by JSON round trip, so the copy can be edited for a new run while
    /// _lastRequest stays unchanged. Only properties that System.Text.Json serializes are carried
    /// over.
    /// </summary>
    private static GenerationRequest Clone(GenerationRequest source) =>
        System.Text.Json.JsonSerializer.Deserialize<GenerationRequest>(System.Text.Json.JsonSerializer.Serialize(source))!;
    #endregion

    #region Оценка
    private void ScheduleEstimate()
    {
        // Debounce: every call cancels the pending timer or in-flight estimate, and a new estimate
        // runs 800 ms after the last form change.
        _estimateCts?.Cancel();
        if (IsGenerating || !HasTheme) return;
        var cts = _estimateCts = new CancellationTokenSource();
        // The continuation runs on the default scheduler and queues EstimateAsync through
        // UiThread.BeginInvoke; a cancelled delay never reaches it.
        _ = Task.Delay(800, cts.Token).ContinueWith(t => { if (!t.IsCanceled) UiThread.BeginInvoke(() => _ = EstimateAsync(cts.Token)); },
            TaskScheduler.Default);
    }

    private async Task EstimateAsync(CancellationToken token)
    {
        if (!HasTheme)
        {
            EstimatedCostHint = "Стоимость рассчитается после заполнения темы.";
            return;
        }
        try
        {
            var (request, error) = await BuildRequestAsync(token);
            if (request is null)
            {
                EstimatedCostHint = error;
                return;
            }
            var cost = await _workflow.EstimateCostAsync(request, token);
            // A form change during the request cancels this token, so a stale cost is not stored
            // over a newer estimate.
            if (token.IsCancellationRequested) return;
            _estimatedCost = cost;
            EstimatedCostHint = $"Оценка: {cost} балл(ов). На балансе: {BallotBalance}.";
            try
            {
                // The review repair quote is a secondary call; its failure only clears the quote
                // text and leaves the estimate in place.
                var repair = await _reviewClient.QuoteAsync(request, token);
                ReviewRepairQuoteStatus = repair.Available
                    ? $"После проверки доступна одна включённая AI-доработка (резерв до {repair.Price?.MaximumPoints ?? 0} балл(ов))."
                    : repair.Reason;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ReviewRepairQuoteStatus = "";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _estimatedCost = null;
            EstimatedCostHint = "Не удалось оценить стоимость: " + UserFacingErrorMapper.ToUserMessage(ex);
        }
        finally
        {
            Refresh();
        }
    }
    #endregion

    #region Генерация
    private async Task GenerateAsync()
    {
        // SafeBuildAsync turns exceptions from reading attachments into a message, so this method
        // only handles a request or an error text.
        var (request, error) = await SafeBuildAsync();
        if (request is null)
        {
            GenerationStatus = error;
            return;
        }
        // Student fields are saved only when a request was built. A failed save is logged, and
        // generation goes on.
        _settings.Set("StudentFullName", StudentFullName.Trim());
        _settings.Set("StudentGroup", StudentGroup.Trim());
        _settings.Set("StudentDirection", StudentDirection.Trim());
        try { await _settings.SaveAsync(); } catch (Exception ex) { _logger.LogWarning(ex, "Данные студента не сохранены"); }
        await RunGenerationAsync(request);
    }

    private async Task<(GenerationRequest?, string)> SafeBuildAsync()
    {
        try { return await BuildRequestAsync(CancellationToken.None); }
        catch (Exception ex) { return (null, UserFacingErrorMapper.ToUserMessage(ex, "Чтение вложений")); }
    }

    private async Task RunGenerationAsync(GenerationRequest request)
    {
        // Returns at once when GenerationCommandGates.TryBegin refuses, which keeps a second run
        // from starting while one holds _inFlight.
        if (!GenerationCommandGates.TryBegin(ref _inFlight)) return;
        var fragment = request.Operation == GenerationOperation.FragmentRegeneration;
        var status = FileStatus = new FileGenerationStatus(fragment ? "Перегенерация фрагмента" : "Генерация работы", "Проверка баланса и стоимости…");
        var cts = _generationCts = new CancellationTokenSource();
        IsGenerating = true;
        GenerationStatus = "Подготовка запроса…";
        try
        {
            var cost = await _workflow.EstimateCostAsync(request, cts.Token);
            // A fragment run keeps the full-work estimate, so EstimatedCostSummary does not switch
            // to the fragment price.
            _estimatedCost = fragment ? _estimatedCost : cost;
            await _balance.RefreshAsync();
            BallotBalance = _balance.Available;
            // If the balance could not be loaded, the local check is skipped and the server
            // decides. Otherwise, for example with cost 40 and balance 35, the run stops before
            // the generation request is sent.
            if (!_balance.Failed && BallotBalance < cost)
            {
                _insufficientBalance = true;
                var message = $"Недостаточно баллов: нужно {cost}, на балансе {BallotBalance}. Пополните баланс.";
                GenerationStatus = message;
                status.Finish(FileGenerationOutcome.Failed, message);
                return;
            }
            // The sequence numbers status steps in call order: 1 for the sent-request step, then
            // 2, 3 and so on for each progress report.
            var sequence = 0;
            var progress = new Progress<int>(p =>
            {
                GenerationStatus = $"Генерация… {p}%";
                status.Advance(++sequence, $"Выполнено {p}%");
            });
            status.Advance(++sequence, "Запрос отправлен на сервер.");
            var result = await _workflow.GenerateAsync(request, progress, cts.Token);
            if (!result.Success)
            {
                var (_, message) = ApiErrorMessages.FromResult(result);
                // Only the insufficient_balance code sets the shortage flag; any other failure
                // clears it.
                _insufficientBalance = result.ErrorMessage == "insufficient_balance";
                GenerationStatus = message;
                status.Finish(FileGenerationOutcome.Failed, message);
                return;
            }
            // The pre-fragment text, history id and DOCX path are saved for undo; a full
            // generation starts a new undo history.
            if (fragment) _versions.Push(new FragmentVersion(GeneratedText, ResultHistoryId, _docxPath ?? ""));
            else _versions.Clear();
            await ApplyResultAsync(request, result, status, cts.Token);
        }
        catch (OperationCanceledException)
        {
            GenerationStatus = "Генерация отменена.";
            status.Finish(FileGenerationOutcome.StoppedByUser, "Генерация отменена пользователем.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка генерации");
            var message = UserFacingErrorMapper.ToUserMessage(ex, "Генерация");
            GenerationStatus = message;
            status.Finish(FileGenerationOutcome.Failed, message);
        }
        finally
        {
            // Cleanup order: the source is detached before disposal, so Cancel cannot reach a
            // disposed source. Then IsGenerating is cleared and the gate is released. The
            // post-operation balance refresh is not awaited.
            _generationCts = null;
            cts.Dispose();
            IsGenerating = false;
            GenerationCommandGates.End(ref _inFlight);
            _ = _balance.RefreshAfterOperationAsync();
        }
    }

    private async Task ApplyResultAsync(GenerationRequest request, GenerationResult result, FileGenerationStatus status, CancellationToken token)
    {
        var fragment = request.Operation == GenerationOperation.FragmentRegeneration;
        // Only a full generation replaces the stored request and the student/teacher/work
        // snapshot; a fragment keeps those of the original work.
        if (!fragment)
        {
            _lastRequest = request;
            _resultContext = (CurrentStudent(), CurrentTeacher(), CurrentWork());
        }
        _insufficientBalance = false;
        // Matching versions make UseSavePrimaryAction true until the next form edit.
        _resultFormVersion = _formVersion;
        // The cached DOCX path is dropped, so EnsureDocxAsync below builds a file from the new
        // text.
        _docxPath = null;
        // Example: GenerationId "42" gives 42. An id that does not parse keeps the previous id for
        // a fragment and gives 0 for a full work, which disables fragment and review actions.
        ResultHistoryId = int.TryParse(result.GenerationId, out var id) ? id : fragment ? ResultHistoryId : 0;
        Review = result.Review;
        GeneratedText = result.GeneratedText;
        ResultPaymentStatus = result.EstimatedCost > 0 ? $"Списано баллов: {result.EstimatedCost}." : "Оплата подтверждена сервером.";
        var completion = GenerationCompletionStatus.FromResult(result);
        string? downloaded = null;
        try
        {
            // int.MaxValue - 1 keeps this step numbered above the progress steps counted from 1.
            status.Advance(int.MaxValue - 1, "Формирование DOCX…");
            var docx = await EnsureDocxAsync(token);
            downloaded = await _downloads.SaveAsync(docx, token);
            completion = completion with { DownloadedFilePath = downloaded ?? "", SavedDocxVolume = GeneratedFile.ReadDocxVolume(docx) };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed automatic save becomes a warning in the completion status; cancellation is
            // not caught here and reaches RunGenerationAsync.
            _logger.LogWarning(ex, "DOCX не сохранён автоматически");
            completion = completion with { Warnings = [.. completion.Warnings, "DOCX не сохранён автоматически. Сохраните работу кнопкой «Сохранить работу»."] };
        }
        _lastCompletion = completion;
        GenerationStatus = completion.RequiresUserReview ? "Проект готов. Проверьте замечания в предпросмотре." : "Работа готова.";
        status.Finish(FileGenerationOutcome.Completed, GenerationStatus, downloaded, $"{completion.CharacterCount:N0} символов", completion.Warnings);
        Refresh();
        // The status dialog is shown only after a full generation, not after fragment
        // regeneration.
        if (!fragment) await _desktopDialogs.ShowGenerationStatusAsync(completion);
    }

    private void Cancel()
    {
        // Cancels the local token and also asks the orchestrator to cancel its generation.
        _generationCts?.Cancel();
        _workflow.CancelGeneration();
    }

    private void NewWork()
    {
        // Cancels a pending estimate for the old form; the setters below go through SetForm and
        // may schedule new estimates.
        _estimateCts?.Cancel();
        Theme = RequestText = PracticeKind = PracticeOrganization = TargetCharacterText = "";
        // The requirements text has no property, so it is cleared directly without FormChanged.
        _requirementsText = "";
        SampleProfile = MaterialStatus = "";
        SourceDocumentIds = [];
        ScientificWorkspaceId = null;
        // Attached files are cleared through the file view model's own command, and only when that
        // command allows it.
        if (_files.ClearAllFilesCommand.CanExecute(null)) _files.ClearAllFilesCommand.Execute(null);
        _lastRequest = null;
        _lastCompletion = null;
        _resultContext = null;
        _lastMutation = null;
        _docxPath = null;
        _versions.Clear();
        _estimatedCost = null;
        _insufficientBalance = false;
        Review = null;
        ResultHistoryId = 0;
        FileStatus = null;
        GeneratedText = "";
        GenerationStatus = ResultPaymentStatus = ReviewStatus = ReviewRepairQuoteStatus = "";
        EstimatedCostHint = "Стоимость рассчитается после заполнения темы.";
        Refresh();
    }
    #endregion

    #region Материалы
    private async Task ReadMaterialAsync(bool requirements)
    {
        // Only the first chosen file is used; a cancelled dialog returns before any state changes.
        var path = (await _dialogs.OpenFileDialogAsync(MaterialFilter))?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(path)) return;
        var cts = _materialCts = new CancellationTokenSource();
        // Calling Refresh right after setting _materialCts disables the attach commands and
        // enables the cancel command while the read runs.
        Refresh();
        MaterialStatus = $"Чтение файла {Path.GetFileName(path)}…";
        try
        {
            if (requirements)
            {
                var text = (await _attachments.ReadAsync([path], cts.Token))[0];
                // Requirements are stored as full text and count as a form edit; a sample is
                // reduced by SampleStructureAnalyzer to a profile string.
                _requirementsText = text;
                MaterialStatus = $"Требования загружены: {Path.GetFileName(path)} ({text.Length:N0} символов).";
                FormChanged();
            }
            else
            {
                SampleProfile = await SampleStructureAnalyzer.AnalyzeAsync(path, _parser, cts.Token);
                MaterialStatus = $"Образец разобран: {Path.GetFileName(path)}. Текст образца не передаётся, только его структура.";
            }
        }
        catch (OperationCanceledException)
        {
            MaterialStatus = "Чтение файла отменено.";
        }
        catch (Exception ex)
        {
            // Exception messages that UserFacingErrorMapper recognises as localized Russian are
            // shown as they are; others are mapped with the file-reading context.
            MaterialStatus = UserFacingErrorMapper.LooksLikeSafeLocalizedRussian(ex.Message) ? ex.Message : UserFacingErrorMapper.ToUserMessage(ex, "Чтение файла");
        }
        finally
        {
            _materialCts = null;
            cts.Dispose();
            Refresh();
        }
    }
    #endregion

    #region Файлы
    private async Task<string> EnsureDocxAsync(CancellationToken token = default)
    {
        // Reuse requires all three conditions: a cached path, text unchanged since the file was
        // built, and the file still on disk.
        if (_docxPath is not null && _docxText == _generatedText && File.Exists(_docxPath)) return _docxPath;
        // Falls back to the live form only when no result snapshot exists.
        var (student, teacher, work) = _resultContext ?? (CurrentStudent(), CurrentTeacher(), CurrentWork());
        var folder = Path.Combine(Path.GetTempPath(), "ZENVEVAN", "generation");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"work-{Guid.NewGuid():N}.docx");
        await _export.ExportDocumentAsync(path, ExportFormat.Docx, student, teacher, work, _generatedText, token);
        // The new file is registered with ITempFileManager and cached together with the text it
        // was built from.
        _tempFiles.RegisterTempFile(path);
        (_docxPath, _docxText) = (path, _generatedText);
        return path;
    }

    private string SuggestedName(string extension)
    {
        // Invalid file name characters become underscores by splitting on them and joining with
        // "_", and the name is cut to 60 characters before the extension is added. Example on
        // Windows: "A/B: test" becomes "A_B_ test".
        var name = string.Join("_", (string.IsNullOrWhiteSpace(Theme) ? "Работа" : Theme.Trim()).Split(Path.GetInvalidFileNameChars()));
        return (name.Length > 60 ? name[..60] : name) + extension;
    }

    private async Task SaveAsync()
    {
        // The format is read before the dialog opens, so the save uses the choice made when the
        // command started.
        var format = SelectedExportFormat;
        var (filter, extension) = format switch
        {
            ExportFormat.Pdf => ("PDF|*.pdf", ".pdf"),
            ExportFormat.Markdown => ("Markdown|*.md", ".md"),
            _ => ("Документ Word|*.docx", ".docx")
        };
        var path = await _dialogs.SaveFileDialogAsync(filter, SuggestedName(extension));
        if (string.IsNullOrWhiteSpace(path)) return;
        var (student, teacher, work) = _resultContext ?? (CurrentStudent(), CurrentTeacher(), CurrentWork());
        var status = FileStatus = new FileGenerationStatus($"Сохранение работы ({extension.TrimStart('.').ToUpperInvariant()})", "Подготовка и проверка файла…");
        try
        {
            // The export runs inside FileGenerationStatus.SaveAsync, which receives the target
            // path and the export delegate.
            await status.SaveAsync(path, () => _export.ExportDocumentAsync(path, format, student, teacher, work, _generatedText));
            GenerationStatus = $"Работа сохранена: {path}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка сохранения работы");
            GenerationStatus = UserFacingErrorMapper.ToUserMessage(ex, "Сохранение работы");
        }
    }

    private async Task OpenDocxAsync()
    {
        // Errors from building the DOCX and from opening it both end up in GenerationStatus.
        try { await _preview.OpenDocxAsync(await EnsureDocxAsync()); }
        catch (Exception ex) { GenerationStatus = UserFacingErrorMapper.ToUserMessage(ex, "Открытие DOCX"); }
    }

    private async Task ExportToZipAsync()
    {
        var path = await _dialogs.SaveFileDialogAsync("ZIP-архив|*.zip", SuggestedName(".zip"));
        if (string.IsNullOrWhiteSpace(path)) return;
        var status = FileStatus = new FileGenerationStatus("ZIP-архив работы", "Упаковка работы и вложений…");
        try
        {
            // The archive is built from the cached or freshly built DOCX plus the attached source
            // files.
            var docx = await EnsureDocxAsync();
            await status.SaveAsync(path, () => _export.ExportZipAsync(path, docx, [.. _files.Files]));
            GenerationStatus = $"Архив сохранён: {path}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка экспорта ZIP");
            GenerationStatus = UserFacingErrorMapper.ToUserMessage(ex, "Экспорт ZIP");
        }
    }
    #endregion

    #region Фрагменты
    public void SetPreviewSelection(int start, int length)
    {
        (_selectionStart, _selectionLength) = (start, length);
        // Only the fragment command depends on the selection, so only that command is queried
        // again.
        Raise(RegenerateFragmentCommand);
    }

    private async Task RegenerateFragmentAsync()
    {
        // Without a stored full request, a blank request is used, and the theme fallback below
        // fills in its theme.
        var request = _lastRequest is null ? new GenerationRequest() : Clone(_lastRequest);
        request.Operation = GenerationOperation.FragmentRegeneration;
        request.ParentHistoryId = ResultHistoryId;
        request.OriginalText = _generatedText;
        request.SelectionStart = _selectionStart;
        request.SelectionLength = _selectionLength;
        // The bounds were already checked by CanRegenerateFragment, which gates this command.
        request.SelectedText = _generatedText.Substring(_selectionStart, _selectionLength);
        request.FragmentInstruction = FragmentInstruction;
        // The volume targets and attachment text of the full work are not sent with a fragment
        // request.
        request.TargetPages = request.TargetCharacters = request.TargetPhysicalPages = null;
        request.MaterialText = "";
        if (string.IsNullOrWhiteSpace(request.Theme)) request.Theme = EffectiveTheme.Length > 0 ? EffectiveTheme : "Фрагмент работы";
        // Both checks must pass; when either fails, the status asks the user to select the
        // paragraph again, and no estimate or generation request is made.
        if (!FragmentRegenerationPolicy.ValidSelection(request) || !_validator.Validate(request, out _))
        {
            GenerationStatus = "Фрагмент устарел или вне допустимой длины (20–12 000 символов). Выделите абзац ещё раз.";
            return;
        }
        int cost;
        try { cost = await _workflow.EstimateCostAsync(request); }
        catch (Exception ex)
        {
            GenerationStatus = "Не удалось оценить перегенерацию: " + UserFacingErrorMapper.ToUserMessage(ex);
            return;
        }
        // The user confirms the estimated price before RunGenerationAsync, which repeats the
        // estimate and the balance check.
        if (!await _notifications.ShowConfirmationAsync($"Перегенерация фрагмента стоит {cost} балл(ов). Продолжить?", "Перегенерация фрагмента"))
            return;
        await RunGenerationAsync(request);
    }

    private void UndoFragment()
    {
        if (_versions.Undo() is not { } version) return;
        ResultHistoryId = version.HistoryId;
        // The text is restored first; the DOCX cache is then restored only if the earlier temp
        // file still exists, and otherwise the next export rebuilds it.
        GeneratedText = version.Text;
        (_docxPath, _docxText) = File.Exists(version.TempDocxPath) ? (version.TempDocxPath, version.Text) : (null, null);
        GenerationStatus = "Изменение фрагмента отменено. Сохраните работу, чтобы получить файл с прежним текстом.";
        Refresh();
    }
    #endregion

    #region Замечания проверки
    private async Task RunReviewAsync(Func<CancellationToken, Task<GenerationReview>> action, string done)
    {
        // Requires a server history id and no review in progress; otherwise the call returns
        // without doing anything.
        if (ResultHistoryId <= 0 || ReviewBusy) return;
        ReviewBusy = true;
        ReviewStatus = "Выполняется…";
        try
        {
            // Each review action is cancelled after two minutes; the timeout lands in the general
            // catch and becomes a status message.
            using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var review = await action(deadline.Token);
            Review = review;
            // A returned text that is non-empty and different replaces the result, which in turn
            // invalidates the cached DOCX through its text check.
            if (!string.IsNullOrEmpty(review.Text) && review.Text != _generatedText) GeneratedText = review.Text;
            ReviewStatus = done;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Действие с замечаниями не выполнено");
            ReviewStatus = UserFacingErrorMapper.ToUserMessage(ex, "Замечания");
        }
        finally
        {
            ReviewBusy = false;
        }
    }

    public Task RefreshReviewAsync() => RunReviewAsync(t => _reviewClient.GetAsync(ResultHistoryId, t), "Замечания обновлены.");

    /// <summary>
    /// Resends the stored mutation unchanged, including its id; without a stored mutation it just
    /// reloads the review.
    /// </summary>
    public Task RetryReviewActionAsync() => _lastMutation is { } mutation
        ? RunReviewAsync(t => _reviewClient.UpdateAsync(ResultHistoryId, mutation, t), "Сохранённое действие повторено.")
        : RefreshReviewAsync();

    /// <summary>
    /// Uses the original request saved in the review's repair data when present; otherwise it
    /// reloads the review.
    /// </summary>
    public Task CheckIncludedReviewAttemptAsync() => Review?.Repair?.OriginalRequest is { } original
        ? RunReviewAsync(t => _reviewClient.RepairAsync(ResultHistoryId, original, t), "Результат включённой попытки проверен.")
        : RefreshReviewAsync();

    public Task ReviewActionAsync(Guid issueId, string action, string? replacement = null, string? fileName = null,
        string? materialText = null, string? insertionHeading = null)
    {
        if (Review is null) return Task.CompletedTask;
        // Each new action carries the current review version and a fresh id, and is kept in
        // _lastMutation for RetryReviewActionAsync.
        var mutation = _lastMutation = new GenerationReviewMutation(Review.Version, Guid.NewGuid().ToString("N"), issueId, action,
            replacement, fileName, materialText, insertionHeading);
        return RunReviewAsync(t => _reviewClient.UpdateAsync(ResultHistoryId, mutation, t), "Замечание обновлено.");
    }

    public async Task AttachReviewFileAsync(Guid issueId)
    {
        var path = (await _dialogs.OpenFileDialogAsync(MaterialFilter))?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(path)) return;
        string text;
        // Reading errors are reported on ReviewStatus, and no action is sent.
        try { text = (await _attachments.ReadAsync([path], CancellationToken.None))[0]; }
        catch (Exception ex)
        {
            ReviewStatus = UserFacingErrorMapper.LooksLikeSafeLocalizedRussian(ex.Message) ? ex.Message : UserFacingErrorMapper.ToUserMessage(ex, "Чтение файла");
            return;
        }
        await ReviewActionAsync(issueId, "Attach", null, Path.GetFileName(path), text);
    }

    public Task RunIncludedReviewAttemptAsync(Guid issueId, string excerpt, Guid[] issueIds)
    {
        if (Review is null) return Task.CompletedTask;
        // An empty issue list falls back to the single issueId; a null excerpt is sent as empty
        // text.
        var request = new GenerationReviewRepairRequest(Review.Version, Guid.NewGuid().ToString("N"),
            issueIds.Length > 0 ? issueIds : [issueId], excerpt ?? "");
        return RunReviewAsync(t => _reviewClient.RepairAsync(ResultHistoryId, request, t), "Включённая попытка выполнена. Проверьте изменённые фрагменты.");
    }
    #endregion

    private bool SetForm<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // When Set reports no change, FormChanged is skipped.
        if (!Set(ref field, value, name)) return false;
        FormChanged();
        return true;
    }

    private void FormChanged()
    {
        // Any edit advances the form version, which ends UseSavePrimaryAction for the current
        // result. It also clears the server shortage flag before a new estimate is scheduled.
        _formVersion++;
        _insufficientBalance = false;
        OnPropertyChanged(nameof(ShowMainField));
        Refresh();
        ScheduleEstimate();
    }

    private void Refresh()
    {
        OnPropertyChanged(nameof(UseSavePrimaryAction));
        OnPropertyChanged(nameof(NeedsBallotPurchase));
        OnPropertyChanged(nameof(EstimatedCostSummary));
        OnPropertyChanged(nameof(HasResult));
        // All fourteen commands are queried again on every call, whatever changed.
        foreach (var command in new[] { GenerateCommand, RegenerateCommand, CancelCommand, NewWorkCommand, RefreshGenerationStateCommand, SaveCommand,
                     OpenDocxCommand, ExportToZipCommand, ShowGenerationStatusCommand, RegenerateFragmentCommand, UndoFragmentCommand,
                     AttachRequirementsCommand, AttachSampleCommand, CancelMaterialCommand })
            Raise(command);
    }

    private static void Raise(ICommand? command)
    {
        // Only the non-generic command classes are handled; every command created in the
        // constructor is one of them, and a null command is ignored.
        if (command is AsyncRelayCommand a) a.RaiseCanExecuteChanged();
        else if (command is RelayCommand r) r.RaiseCanExecuteChanged();
    }

    public void Dispose()
    {
        // Cancels generation, attachment reading and any pending estimate.
        _generationCts?.Cancel();
        _materialCts?.Cancel();
        _estimateCts?.Cancel();
    }
}
