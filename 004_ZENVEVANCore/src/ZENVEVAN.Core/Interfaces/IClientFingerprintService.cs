/*
 * Contract for a client fingerprint string and the running app version.
 */
namespace ZENVEVAN.Core.Interfaces;

public interface IClientFingerprintService
{
    string GetFingerprint();
    string GetAppVersion();
}
