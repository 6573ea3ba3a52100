using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Moderation;

public sealed class ClientFingerprintService : IClientFingerprintService
{
    private readonly Lazy<string> _fingerprint;

    public ClientFingerprintService()
    {
        _fingerprint = new Lazy<string>(ComputeFingerprint);
    }

    public string GetFingerprint() => _fingerprint.Value;

    public string GetAppVersion()
    {
        var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        return version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private static string ComputeFingerprint()
    {
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.VersionString}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }
}
