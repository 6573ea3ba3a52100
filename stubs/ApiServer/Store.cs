// Stands in for the product's API server (not in the repo): everything it keeps, in memory, plus the billing rules.
using System.Security.Cryptography;
using System.Text;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.DTO.Mentor;
using ZENVEVAN.Core.DTO.Scientific;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Core.Models.Moderation;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Core.Subscriptions;

namespace ZenveVan.StandIn.ApiServer;

public sealed class User
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required string Email { get; set; }
    public string PasswordHash { get; set; } = "";
    public string FullName { get; set; } = "";
    public bool EmailConfirmed { get; set; }
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public DateTime? LastLoginAt { get; set; }
    public int Balance { get; set; }
    public List<BallotTransaction> Ballots { get; } = [];
    public string PlanId { get; set; } = "free";
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public Dictionary<string, int> Usage { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<SubscriptionTransactionDto> SubscriptionLog { get; } = [];
    public string? Code { get; set; }
    public DateTime CodeExpires { get; set; }
    public int CodeAttempts { get; set; }
    public bool CodeUsed { get; set; }
    public List<DateTime> CodeSends { get; } = [];
    public int FailedLogins { get; set; }
    public DateTime? LockedUntil { get; set; }
    public DateTime? OfferAcceptedAt { get; set; }
    public string? OfferVersion { get; set; }
    public DateTime? PrivacyAcceptedAt { get; set; }
    public string? PrivacyVersion { get; set; }
    public DateTime? DeletionRequestedAt { get; set; }
    public string? DeletionToken { get; set; }
    public bool CampaignShown { get; set; }
    public MentorProfileDto Mentor { get; set; } = new();
    public bool Active => PlanId != "free" && PeriodEnd > DateTime.UtcNow;
}

public sealed class Session
{
    public Guid Id { get; } = Guid.NewGuid();
    public required User User { get; init; }
    public string Access { get; set; } = Store.NewToken();
    public string Refresh { get; set; } = Store.NewToken();
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public DateTime LastUsedAt { get; set; } = DateTime.UtcNow;
    public DateTime Expires { get; set; } = DateTime.UtcNow.AddHours(1);
    public DateTime RefreshExpires { get; set; } = DateTime.UtcNow.AddDays(30);
    public string Device { get; init; } = "";
}

public sealed class Upload
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string UserId { get; init; }
    public required string FileName { get; init; }
    public string ContentType { get; init; } = "";
    public byte[] Bytes { get; init; } = [];
    public string Text { get; init; } = "";
    public List<(int? Page, string Text)> Pages { get; init; } = [];
}

public sealed class AssistantRecord
{
    public required string UserId { get; init; }
    public required AssistantSessionDetailDto Detail { get; init; }
    public byte[]? Pptx { get; set; }
    public byte[]? Docx { get; set; }
    public InterviewSessionState? Interview { get; set; }
    public List<string> Questions { get; set; } = [];
}

public sealed class KnowledgeCollection
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string UserId { get; init; }
    public required string Name { get; set; }
    public List<(KnowledgeDocumentDto Dto, string Text)> Documents { get; } = [];
}

public sealed class SourceDocument
{
    public required SourceDocumentDto Dto { get; set; }
    public required string UserId { get; init; }
    public byte[] Bytes { get; init; } = [];
    public string Text { get; init; } = "";
    public List<SourceFragmentDto> Fragments { get; init; } = [];
    public int IndexedChunks { get; set; }
    public Dictionary<string, AssistantTaskResult<SourceAnalysisResult>> Analyses { get; } = [];
}

public sealed class ScientificSelection
{
    public required string UserId { get; init; }
    public required ScientificSelectionDto Dto { get; set; }
    public ScientificProcessingProgress? Progress { get; set; }
    public CancellationTokenSource? Run { get; set; }
}

public sealed class MentorThread
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string UserId { get; init; }
    public string Title { get; set; } = "";
    public List<MentorMessageDto> Messages { get; } = [];
}

/// <summary>In-memory state of the stand-in. Every access takes <see cref="Gate"/>.</summary>
public sealed class Store
{
    public readonly object Gate = new();
    public readonly SubscriptionOptions Plans = new();
    public readonly List<User> Users = [];
    public readonly List<Session> Sessions = [];
    public readonly Dictionary<string, (User User, DateTime Expires)> HubTokens = [];
    public readonly Dictionary<string, (User User, DateTime Expires)> YandexCodes = [];
    public readonly List<Teacher> Teachers =
    [
        new() { Id = 1, FullName = "Иванов Иван Иванович", Position = "доцент", Faculty = "Экономический", University = UniversityCatalog.Default },
        new() { Id = 2, FullName = "Петрова Анна Сергеевна", Position = "профессор", Faculty = "Информатики", University = UniversityCatalog.Default },
    ];
    public readonly List<WorkTypeDefinition> WorkTypes =
    [
        new() { Id = 1, Name = "Реферат", Structure = "Введение\nОсновная часть\nЗаключение\nСписок литературы" },
        new() { Id = 2, Name = "Курсовая работа", Structure = "Введение\nГлава 1\nГлава 2\nЗаключение\nСписок литературы" },
        new() { Id = 3, Name = "Отчёт по практике", Structure = "Введение\nХарактеристика организации\nВыполненные задания\nЗаключение" },
    ];
    public readonly List<TeacherSuggestion> TeacherSuggestions = [];
    public readonly List<WorkTypeSuggestion> WorkTypeSuggestions = [];
    public readonly List<ModerationMessage> Messages = [];
    public readonly List<GenerationHistoryEntry> History = [];
    public readonly Dictionary<int, GenerationReview> Reviews = [];
    public readonly Dictionary<int, List<string>> ReviewVersions = [];
    public readonly List<(string UserId, GenerationOperationStatus Status)> Operations = [];
    public readonly Dictionary<Guid, Upload> Uploads = [];
    public readonly Dictionary<Guid, AssistantRecord> Assistant = [];
    public readonly Dictionary<Guid, (string UserId, byte[] Docx)> PreSubmissions = [];
    public readonly Dictionary<string, object> Idempotent = [];
    public readonly List<KnowledgeCollection> Knowledge = [];
    public readonly List<(string UserId, KnowledgeCollectionDto Dto)> SourceCollections = [];
    public readonly Dictionary<Guid, SourceDocument> Sources = [];
    public readonly List<(string UserId, SourceQuestionDto Dto)> SourceQuestions = [];
    public readonly Dictionary<string, List<Guid>> Workspaces = [];
    public readonly Dictionary<Guid, ScientificSelection> Selections = [];
    public readonly List<MentorThread> Threads = [];
    public readonly Dictionary<string, PaymentDetails> Payments = [];
    public readonly List<System.Text.Json.JsonElement> Analytics = [];
    private int _historyId, _messageId, _suggestionId, _teacherId = 2, _workTypeId = 3;
    private long _ballotId, _subscriptionLogId;

    public int NextHistoryId() => ++_historyId;
    public int NextMessageId() => ++_messageId;
    public long NextSuggestionId() => ++_suggestionId;
    public int NextTeacherId() => ++_teacherId;
    public long NextWorkTypeId() => ++_workTypeId;

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("stand-in:" + password)));

    public User? FindUser(string? email) =>
        Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    public User? UserByToken(string token, bool hub)
    {
        lock (Gate)
        {
            var session = Sessions.FirstOrDefault(s => s.Access == token && s.Expires > DateTime.UtcNow);
            if (session is not null) { session.LastUsedAt = DateTime.UtcNow; return session.User; }
            return hub && HubTokens.TryGetValue(token, out var h) && h.Expires > DateTime.UtcNow ? h.User : null;
        }
    }

    public Session? SessionByToken(string? header) =>
        Sessions.FirstOrDefault(s => header != null && header.EndsWith(s.Access, StringComparison.Ordinal));

    public AuthResponse Issue(User user, string device)
    {
        var s = new Session { User = user, Device = device };
        Sessions.Add(s);
        user.LastLoginAt = DateTime.UtcNow;
        return Auth(s);
    }

    public static AuthResponse Auth(Session s) => new()
    {
        Token = s.Access, RefreshToken = s.Refresh, UserId = s.User.Id, Email = s.User.Email, FullName = s.User.FullName,
        Expires = s.Expires, RefreshExpires = s.RefreshExpires, BallotBalance = s.User.Balance, EmailConfirmed = s.User.EmailConfirmed,
    };

    /// <summary>Sends (prints) a new 6-digit code for the address.</summary>
    public string SendCode(User user, ILogger log)
    {
        user.Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        user.CodeExpires = DateTime.UtcNow.AddMinutes(15);
        user.CodeAttempts = 0;
        user.CodeUsed = false;
        user.CodeSends.Add(DateTime.UtcNow);
        log.LogInformation("E-mail code for {Email}: {Code}", user.Email, user.Code);
        Console.WriteLine($"[stand-in mail] To: {user.Email}  Verification code: {user.Code}");
        return user.Code;
    }

    /// <summary>Null when a new code may be sent now; otherwise (error code, seconds to wait).</summary>
    public static (string Code, int Seconds)? ResendBlocked(User user)
    {
        var now = DateTime.UtcNow;
        if (user.CodeSends.Count > 0 && (now - user.CodeSends[^1]).TotalSeconds < 60)
            return ("RESEND_COOLDOWN", 60 - (int)(now - user.CodeSends[^1]).TotalSeconds);
        var hour = user.CodeSends.Where(t => now - t < TimeSpan.FromHours(1)).ToList();
        if (hour.Count >= 5) return ("RESEND_HOURLY_LIMIT", (int)(hour[0].AddHours(1) - now).TotalSeconds + 1);
        return null;
    }

    /// <summary>Deletes the account (the deletion link was followed): the user, its sessions, works history and mentor threads.</summary>
    public void Delete(User user)
    {
        Users.Remove(user);
        Sessions.RemoveAll(s => s.User == user);
        foreach (var token in HubTokens.Where(t => t.Value.User == user).Select(t => t.Key).ToList()) HubTokens.Remove(token);
        History.RemoveAll(h => h.UserId == user.Id);
        Threads.RemoveAll(t => t.UserId == user.Id);
    }

    public void Credit(User user, int amount, string reason)
    {
        user.Balance += amount;
        user.Ballots.Add(new BallotTransaction { Id = ++_ballotId, Amount = amount, Reason = reason, Timestamp = DateTime.UtcNow });
    }

    /// <summary>Spends ballots; false when the balance is short.</summary>
    public bool Spend(User user, int amount, string reason)
    {
        if (amount <= 0) return true;
        if (user.Balance < amount) return false;
        Credit(user, -amount, reason);
        return true;
    }

    public SubscriptionPlanOptions? Plan(User user) => user.Active ? Plans.FindPlan(user.PlanId) : null;

    public void Activate(User user, SubscriptionPlanOptions plan)
    {
        var previous = user.PlanId;
        user.PlanId = plan.PlanId;
        user.PeriodStart = DateTime.UtcNow;
        user.PeriodEnd = DateTime.UtcNow.AddDays(Plans.BillingPeriodDays);
        user.CancelAtPeriodEnd = false;
        user.Usage.Clear();
        if (plan.MonthlyBonusBallots > 0) Credit(user, plan.MonthlyBonusBallots, "Бонус подписки " + plan.DisplayName);
        user.SubscriptionLog.Add(new SubscriptionTransactionDto
        {
            Id = ++_subscriptionLogId, Type = "Started", PlanId = plan.PlanId, PreviousPlanId = previous,
            Details = "Подписка " + plan.DisplayName, AmountRub = plan.PriceRub, BallotsGranted = plan.MonthlyBonusBallots, CreatedAt = DateTime.UtcNow,
        });
    }

    public CurrentSubscriptionDto Current(User user)
    {
        var plan = Plan(user);
        return new CurrentSubscriptionDto
        {
            SubscriptionsEnabled = Plans.Enabled, AssistantRequireSubscription = Plans.AssistantRequireSubscription,
            PlanId = plan?.PlanId ?? "free", DisplayName = plan?.DisplayName ?? "Free", BadgeLabel = plan?.BadgeLabel ?? "Free",
            Status = plan is null ? "none" : "active", CurrentPeriodStart = plan is null ? null : user.PeriodStart,
            CurrentPeriodEnd = plan is null ? null : user.PeriodEnd, NextBillingAt = plan is null || user.CancelAtPeriodEnd ? null : user.PeriodEnd,
            CancelAtPeriodEnd = user.CancelAtPeriodEnd, IsActive = plan is not null,
        };
    }

    public SubscriptionUsageResponseDto UsageOf(User user)
    {
        var plan = Plan(user);
        return new SubscriptionUsageResponseDto
        {
            PlanId = plan?.PlanId ?? "free", DisplayName = plan?.DisplayName ?? "Free",
            PeriodStart = plan is null ? null : user.PeriodStart, PeriodEnd = plan is null ? null : user.PeriodEnd,
            Items = SubscriptionFeatureCatalog.AllFeatureKeys.Select(k => new SubscriptionUsageItemDto
            {
                FeatureKey = k, DisplayName = SubscriptionFeatureCatalog.GetDisplayName(k),
                Used = user.Usage.GetValueOrDefault(k), Limit = plan?.GetLimit(k) ?? 0,
            }).ToList(),
        };
    }

    public AssistantTaskAccessDto Access(User user, AssistantTaskType task)
    {
        var key = SubscriptionFeatureCatalog.FromAssistantTaskType(task);
        var plan = Plan(user);
        if (plan is null)
            return new AssistantTaskAccessDto { Allowed = false, Reason = "subscription_required", PlanLabel = "Free", Used = 0, Limit = 0, RemainingQuota = 0, IsExpired = user.PlanId != "free" };
        int used = user.Usage.GetValueOrDefault(key), limit = plan.GetLimit(key);
        return new AssistantTaskAccessDto
        {
            Allowed = used < limit, Reason = used < limit ? "included" : "subscription_limit_reached", PlanLabel = plan.BadgeLabel,
            Used = used, Limit = limit, RemainingQuota = Math.Max(0, limit - used), RenewDate = user.PeriodEnd,
        };
    }

    /// <summary>Takes one use of the task from the plan; returns the assistant error code when it is refused.</summary>
    public string? Consume(User user, AssistantTaskType task)
    {
        var access = Access(user, task);
        if (!access.Allowed) return access.Reason;
        var key = SubscriptionFeatureCatalog.FromAssistantTaskType(task);
        user.Usage[key] = user.Usage.GetValueOrDefault(key) + 1;
        return null;
    }
}
