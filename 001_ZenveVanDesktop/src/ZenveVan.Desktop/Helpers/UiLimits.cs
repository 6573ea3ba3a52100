/*
 * Shared caps for the total upload bytes and the sanitized request text length.
 */
namespace ZenveVan.Desktop.Helpers;

public static class UiLimits
{
    public const long MaxTotalUploadBytes = 10 * 1024 * 1024; // 10 MB
    public const int MaxRequestTextLength = 5000;
}
