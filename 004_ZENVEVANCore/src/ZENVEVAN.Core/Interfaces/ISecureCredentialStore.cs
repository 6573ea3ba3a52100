using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Per-user защищённое хранилище <c>refresh_token</c> (<c>Server:Auth:StoreRefreshTokenPerUser</c>,
/// принцип "токены — только в secure storage"). Секрет никогда не
/// пишется в Logs/Cache/crash-report — только в Windows Credential Store
/// (<c>Advapi32!CredWrite/CredRead/CredDelete</c>) либо в InMemory-реализацию для
/// тестов/офлайн-режима без Credential Store.
/// </summary>
public interface ISecureCredentialStore
{
    /// <summary>
    /// The token goes only to the Credential Store or the in-memory store, so never log
    /// refreshToken.
    /// </summary>
    Task SaveRefreshTokenAsync(string userId, string refreshToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// May return null for a userId that has no stored token.
    /// </summary>
    Task<string?> LoadRefreshTokenAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>Первый непустой refresh_token, найденный для любого userId — cold start восстановления auth-состояния без доступного userId до начала любого auth-флоу.</summary>
    Task<string?> LoadAnyRefreshTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// ClearAsync takes no userId, unlike the save and load methods.
    /// </summary>
    Task ClearAsync(CancellationToken cancellationToken = default);
}
