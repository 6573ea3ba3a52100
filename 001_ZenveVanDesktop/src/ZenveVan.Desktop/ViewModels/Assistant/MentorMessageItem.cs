/*
 * One row of a mentor chat, keyed by the literal role strings "assistant" and "user"; any other
 * role makes both flags false.
 */
namespace ZenveVan.Desktop.ViewModels.Assistant;

public sealed class MentorMessageItem : ViewModelBase
{
    private string _role = "assistant";
    private string _text = string.Empty;

    public string Role
    {
        get => _role;
        set
        {
            if (SetProperty(ref _role, value))
            {
                OnPropertyChanged(nameof(IsAssistant));
            }
        }
    }

    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }

    public bool IsAssistant => Role == "assistant";

    public bool IsUser => Role == "user";
}
