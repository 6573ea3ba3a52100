/*
 * Opens the offer document or the privacy policy document.
 */
namespace ZENVEVAN.Core.Interfaces;

public interface ILegalDocumentBrowser
{
    void OpenOffer();
    void OpenPrivacy();
}
