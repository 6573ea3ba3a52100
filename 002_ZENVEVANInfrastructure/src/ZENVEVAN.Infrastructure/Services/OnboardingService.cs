using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class OnboardingService : IOnboardingService
{
    private const string OnboardingCompletedKey = "HasSeenOnboarding";
    private readonly ISettingsPersistence _settings;

    public OnboardingService(ISettingsPersistence settings)
    {
        _settings = settings;
    }

    public async Task<bool> ShouldShowAsync(CancellationToken cancellationToken = default)
    {
        await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        return !_settings.Get(OnboardingCompletedKey, false);
    }

    public async Task MarkCompletedAsync(CancellationToken cancellationToken = default)
    {
        _settings.Set(OnboardingCompletedKey, true);
        await _settings.SaveAsync(cancellationToken).ConfigureAwait(false);
    }
}
