using ZenveVan.Desktop.ViewModels;
using ZenveVan.WinUI.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenveVan.WinUI.Platform;

/// <summary>Диалоги первого запуска после входа: знакомство (OnboardingViewModel) и выбор цели (CampaignChoiceViewModel).</summary>
public sealed class NativeStartupDialogs
{
    private readonly WindowContext _context;

    public NativeStartupDialogs(WindowContext context) => _context = context;

    /// <summary>Шаги знакомства; завершается по «Готово»/«Пропустить» (FinishRequested) или закрытию.</summary>
    public Task ShowOnboardingAsync(OnboardingViewModel model) => _context.OnUiAsync(async () =>
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Знакомство с Zalsalia",
            DataContext = model,
            Content = FluentControls.Stack(
                FluentControls.Read("CurrentStep.Emoji", 40),
                FluentControls.Read("CurrentStep.Title", 22),
                FluentControls.Read("CurrentStep.Description", 16),
                FluentControls.Read("StepIndicator", 13),
                ZalsaliaDesign.Row(
                    FluentControls.Action("Назад", nameof(model.BackCommand)),
                    FluentControls.Action("Далее", nameof(model.NextCommand), primary: true),
                    FluentControls.Action("Готово", nameof(model.FinishCommand)))),
            CloseButtonText = "Пропустить",
            CloseButtonCommand = model.SkipCommand
        };
        // The model can end the dialog itself by raising FinishRequested; hiding it makes
        // ShowDialogAsync return.
        void Finish() => dialog.Hide();
        model.FinishRequested += Finish;
        // The handler is removed in finally, even when ShowDialogAsync throws because the window
        // is closing, so a later FinishRequested never reaches this dialog.
        try { await _context.ShowDialogAsync(dialog); }
        finally { model.FinishRequested -= Finish; }
        // The result only satisfies OnUiAsync<T>; callers get a plain Task.
        return true;
    });

    /// <summary>Выбор, с чего начать; кнопки выполняют команды модели, маршрут приходит через ChoiceCompleted.</summary>
    public Task ShowCampaignChoiceAsync(CampaignChoiceViewModel model) => _context.OnUiAsync(async () =>
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "С чего начнём?",
            DataContext = model,
            CloseButtonText = "Пропустить",
            CloseButtonCommand = model.SkipCommand
        };
        // Each choice runs its model command through the binding and also closes the dialog. The
        // chosen route comes from the model's ChoiceCompleted, not from the dialog result.
        Button Choice(string label, string command)
        {
            var button = FluentControls.Action(label, command);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Click += (_, _) => dialog.Hide();
            return button;
        }
        dialog.Content = FluentControls.Stack(
            ZalsaliaDesign.Text("Выберите задачу — мы откроем нужный раздел.", 15, secondary: true),
            Choice("Написать учебную работу", nameof(model.ChooseGenerationCommand)),
            Choice("Подготовиться к защите", nameof(model.ChooseDefenseCommand)),
            Choice("Оформить работу по ГОСТ", nameof(model.ChooseGostCommand)));
        await _context.ShowDialogAsync(dialog);
        return true;
    });

    /// <summary>
    /// Throws when there is no window or its content is not a FrameworkElement. Inside OnUiAsync
    /// this faults the returned task.
    /// </summary>
    private FrameworkElement Root => _context.Root ?? throw new InvalidOperationException("Window is unavailable");
}
