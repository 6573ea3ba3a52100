/*
 * Stores a per-user "campaign choice shown" flag in local settings, keyed by a fixed prefix plus
 * the user id. Without a signed-in user, ShouldShowAsync returns false and MarkCompletedAsync does
 * nothing. ShouldShowAsync reloads settings before reading, while MarkCompletedAsync sets and
 * saves without loading first.
 */
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Per-user флаг "выбор кампании уже показан" в локальных настройках (как OnboardingService, но по пользователю).</summary>
public sealed class CampaignChoiceService : ICampaignChoiceService
{
    private const string CampaignChoiceShownKey = "HasSeenCampaignChoice";
    private readonly ISettingsPersistence _settings;
    private readonly ICurrentUserAccessor _currentUser;

    public CampaignChoiceService(ISettingsPersistence settings, ICurrentUserAccessor currentUser)
    {
        _settings = settings;
        _currentUser = currentUser;
    }

    public async Task<bool> ShouldShowAsync(CancellationToken cancellationToken = default)
    {
        var key = KeyForCurrentUser();
        if (key is null)
            return false;

        await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A missing key defaults to false, so a user who was never marked sees the choice.
        return !_settings.Get(key, false);
    }

    public async Task MarkCompletedAsync(CancellationToken cancellationToken = default)
    {
        var key = KeyForCurrentUser();
        if (key is null)
            return;

        _settings.Set(key, true);
        await _settings.SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    private string? KeyForCurrentUser()
    {
        var userId = _currentUser.TryGetUserId();
        // Example: user "u1" gives the key "HasSeenCampaignChoice:u1", so each user on the machine
        // has a separate flag. A null or empty id gives null.
        return string.IsNullOrEmpty(userId) ? null : $"{CampaignChoiceShownKey}:{userId}";
    }
}
