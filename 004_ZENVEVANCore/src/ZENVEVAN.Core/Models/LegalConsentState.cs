using System;

namespace ZENVEVAN.Core.Models;

/// <summary>
/// Локальное состояние принятия юридических условий в клиенте.
/// </summary>
public class LegalConsentState
{
    /// <summary>Идентификатор пользователя, для которого сохранено состояние (Yandex UserId).</summary>
    public string? UserId { get; set; }

    /// <summary>Когда пользователь принял публичную оферту (UTC).</summary>
    public DateTime? OfferAcceptedAt { get; set; }

    /// <summary>Принятая версия оферты.</summary>
    public string? OfferVersion { get; set; }

    /// <summary>Когда пользователь подтвердил ознакомление с политикой ПД (UTC).</summary>
    public DateTime? PrivacyAcceptedAt { get; set; }

    /// <summary>Принятая версия политики ПД.</summary>
    public string? PrivacyVersion { get; set; }
}
