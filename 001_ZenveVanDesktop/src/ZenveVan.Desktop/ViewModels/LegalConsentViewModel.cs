/*
 * Drives a consent dialog in which two checkboxes must both be ticked before Continue can run. The
 * dialog's owner learns the outcome through RequestClose, which carries true for Continue and
 * false for Cancel. The two open commands hand the offer and privacy documents to the legal
 * document browser.
 */
using System.Windows.Input;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using ZenveVan.Desktop.Helpers;

namespace ZenveVan.Desktop.ViewModels;

public class LegalConsentViewModel : ViewModelBase
{
    private readonly ILegalDocumentBrowser _legalBrowser;
    private readonly LegalUrlsOptions _legalOptions;

    private bool _acceptOffer;
    private bool _acceptPrivacy;

    public LegalConsentViewModel(ILegalDocumentBrowser legalBrowser, LegalUrlsOptions legalOptions)
    {
        _legalBrowser = legalBrowser;
        _legalOptions = legalOptions;

        OpenOfferCommand = new RelayCommand<object?>(_ => _legalBrowser.OpenOffer());
        OpenPrivacyCommand = new RelayCommand<object?>(_ => _legalBrowser.OpenPrivacy());
        // CanContinue serves as the can-execute check, and the command re-queries it only when
        // RaiseCanContinueChanged fires.
        ContinueCommand = new RelayCommand<object?>(_ => RequestClose?.Invoke(this, true), _ => CanContinue);
        CancelCommand = new RelayCommand<object?>(_ => RequestClose?.Invoke(this, false));
    }

    public string VersionLabel => _legalOptions.VersionLabel;

    public string IntroText =>
        "Для продолжения необходимо принять условия оферты и политики обработки персональных данных.";

    public bool AcceptOffer
    {
        get => _acceptOffer;
        set
        {
            if (Set(ref _acceptOffer, value))
                RaiseCanContinueChanged();
        }
    }

    public bool AcceptPrivacy
    {
        get => _acceptPrivacy;
        set
        {
            if (Set(ref _acceptPrivacy, value))
                RaiseCanContinueChanged();
        }
    }

    public bool CanContinue => AcceptOffer && AcceptPrivacy;

    public ICommand OpenOfferCommand { get; }
    public ICommand OpenPrivacyCommand { get; }
    public ICommand ContinueCommand { get; }
    public ICommand CancelCommand { get; }

    public event EventHandler<bool>? RequestClose;

    /// <summary>
    /// Called from both checkbox setters when Set reports a change. It refreshes the CanContinue
    /// binding and tells the Continue command to re-evaluate; without it the button would keep its
    /// old enabled state.
    /// </summary>
    private void RaiseCanContinueChanged()
    {
        OnPropertyChanged(nameof(CanContinue));
        (ContinueCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
    }
}
