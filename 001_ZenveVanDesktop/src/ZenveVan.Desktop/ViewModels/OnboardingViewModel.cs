/*
 * Holds a fixed list of onboarding steps and moves an index through them. Next and Back go through
 * CurrentIndex, whose setter clamps the value, raises the computed properties and refreshes
 * command availability. Skip and Finish both just raise FinishRequested, leaving it to the
 * subscriber to close onboarding.
 */
using ZenveVan.Desktop.Helpers;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ZenveVan.Desktop.ViewModels;

public sealed class OnboardingStep
{
    public OnboardingStep(string title, string description, string emoji)
    {
        Title = title;
        Description = description;
        Emoji = emoji;
    }

    public string Title { get; }
    public string Description { get; }
    public string Emoji { get; }
}

public class OnboardingViewModel : ViewModelBase
{
    private int _currentIndex;

    public OnboardingViewModel()
    {
        // The count of this list drives the clamp range, the indicator text and IsLastStep.
        Steps = new ObservableCollection<OnboardingStep>
        {
            new("Добро пожаловать", "Zalsalia — ИИ-помощник для студентов: работы, защита, практика, карьера и наставник.", "👋"),
            new("Данные студента", "Заполните ФИО, группу и тему — они попадут на титульный лист.", "📝"),
            new("Помощник", "Анализ документов, подготовка к защите, резюме и база знаний — в боковом меню.", "🤖"),
            new("Баллы", "ИИ-операции списывают баллы. Пополните баланс через ЮKassa в один клик.", "💳"),
            new("Экспорт", "Сохраните результат в DOCX (по ГОСТ), PDF для просмотра или Markdown.", "📄"),
        };

        NextCommand = new RelayCommand<object?>(_ => Move(1), _ => !IsLastStep);
        BackCommand = new RelayCommand<object?>(_ => Move(-1), _ => CurrentIndex > 0);
        // Skip is given no condition, unlike the other commands, so it is offered on the last step
        // too.
        SkipCommand = new RelayCommand<object?>(_ => FinishRequested?.Invoke());
        FinishCommand = new RelayCommand<object?>(_ => FinishRequested?.Invoke(), _ => IsLastStep);
    }

    public ObservableCollection<OnboardingStep> Steps { get; }

    public int CurrentIndex
    {
        get => _currentIndex;
        set
        {
            // Clamping keeps the index within the list. On the last of five steps, Next computes
            // 5, which clamps to 4. SetProperty then reports no change and the method returns
            // without raising any notifications.
            if (!SetProperty(ref _currentIndex, Math.Clamp(value, 0, Steps.Count - 1)))
            {
                return;
            }

            // CurrentStep, StepIndicator and IsLastStep are computed from the index and have no
            // backing fields, so their change notices must be raised here.
            OnPropertyChanged(nameof(CurrentStep));
            OnPropertyChanged(nameof(StepIndicator));
            OnPropertyChanged(nameof(IsLastStep));
            RefreshNavigationCommands();
        }
    }

    public OnboardingStep CurrentStep => Steps[CurrentIndex];

    public string StepIndicator => $"{CurrentIndex + 1} / {Steps.Count}";

    public bool IsLastStep => CurrentIndex >= Steps.Count - 1;

    public ICommand NextCommand { get; }

    public ICommand BackCommand { get; }

    public ICommand SkipCommand { get; }

    public ICommand FinishCommand { get; }

    public event Action? FinishRequested;

    /// <summary>
    /// Called only with +1 or -1. It goes through the setter so that clamping and notifications
    /// apply.
    /// </summary>
    private void Move(int delta) => CurrentIndex += delta;

    /// <summary>
    /// SkipCommand is left out because it has no condition that could change.
    /// </summary>
    private void RefreshNavigationCommands()
    {
        (NextCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
        (BackCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
        (FinishCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
    }
}
