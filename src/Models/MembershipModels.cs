using System.Text.Json.Serialization;

namespace GameMicSoundboard.App.Models;

public enum LoginState
{
    LoggedOut,
    LoggedIn
}

public enum AccountStatus
{
    LoggedOut,
    Active,
    Disabled
}

/// <summary>
/// Unknown, SyncError and SyncRequired mean the membership could not be confirmed from the service.
/// </summary>
public enum MembershipState
{
    Unknown,
    Free,
    VIP,
    VIPExpired,
    SyncError,
    SyncRequired
}

public sealed class LicenseLimits
{
    /// <summary>
    /// Null means no cap.
    /// </summary>
    public int? MaxSoundEffects { get; set; }

    public int? MaxCategories { get; set; }

    public int? MaxHotkeys { get; set; }

    public bool AdvancedFeatures { get; set; }

    /// <summary>
    /// A new instance each time, so a licence that is changed later never alters another's limits.
    /// </summary>
    public static LicenseLimits Free => new() { MaxSoundEffects = 50, MaxCategories = 10, MaxHotkeys = 10 };

    public static LicenseLimits Unlimited => new() { AdvancedFeatures = true };
}

/// <summary>
/// What the service returns, what the cache file holds and what LicenseService keeps.
/// </summary>
public sealed class LicenseStatus
{
    public MembershipState State { get; set; }

    public LicenseLimits? Limits { get; set; }

    /// <summary>
    /// "free" or "vip".
    /// </summary>
    public string Plan { get; set; } = "free";

    public DateTimeOffset? ExpiresAt { get; set; }

    public DateTimeOffset SyncedAt { get; set; }

    public DateTimeOffset LastSyncedAt { get; set; }

    public bool IsPendingSync { get; set; }

    public bool IsFromCache { get; set; }

    /// <summary>
    /// A VIP plan without an expiry never runs out.
    /// </summary>
    [JsonIgnore]
    public bool IsVipActive => IsVipPlan && (ExpiresAt is null || ExpiresAt > DateTimeOffset.Now);

    [JsonIgnore]
    public bool IsVipExpired => IsVipPlan && ExpiresAt <= DateTimeOffset.Now;

    [JsonIgnore]
    public LicenseLimits EffectiveLimits => Limits ?? LicenseLimits.Free;

    [JsonIgnore]
    public string PlanText => IsVipActive ? "VIP 会员" : IsVipExpired ? "VIP 已过期" : "免费版";

    private bool IsVipPlan => string.Equals(Plan, "vip", StringComparison.OrdinalIgnoreCase);

    public static LicenseStatus Unknown() => new() { State = MembershipState.Unknown, Limits = LicenseLimits.Free, IsPendingSync = true };

    /// <summary>
    /// The cached plan and limits stay in force while the service cannot be reached.
    /// </summary>
    public static LicenseStatus SyncErrorFrom(LicenseStatus? cached) => new()
    {
        State = MembershipState.SyncError,
        Plan = cached?.Plan ?? "free",
        ExpiresAt = cached?.ExpiresAt,
        Limits = cached?.Limits ?? LicenseLimits.Free,
        SyncedAt = cached?.SyncedAt ?? default,
        LastSyncedAt = cached?.LastSyncedAt ?? default,
        IsPendingSync = true,
        IsFromCache = cached is not null
    };

    public static LicenseStatus SyncRequiredFrom(LicenseStatus? cached) => new()
    {
        State = MembershipState.SyncRequired,
        Limits = LicenseLimits.Free,
        IsPendingSync = true,
        IsFromCache = cached is not null
    };
}

public sealed class AuthUser
{
    public string Id { get; set; } = "";

    public string? Email { get; set; }

    public string? Phone { get; set; }

    public string? Nickname { get; set; }

    public string? AvatarDataUrl { get; set; }

    /// <summary>
    /// "active" or "disabled".
    /// </summary>
    public string Status { get; set; } = "active";

    [JsonIgnore]
    public string AccountName => !string.IsNullOrWhiteSpace(Email) ? Email : !string.IsNullOrWhiteSpace(Phone) ? Phone : Id;

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Nickname) ? AccountName : Nickname;
}

public sealed class LoginResponse
{
    public string Token { get; set; } = "";

    public AuthUser User { get; set; } = new();

    /// <summary>
    /// May be absent, in which case the licence is fetched separately.
    /// </summary>
    public LicenseStatus? License { get; set; }
}

public sealed class OrderResponse
{
    public string OrderNo { get; set; } = "";

    /// <summary>
    /// pending, paid, failed, cancelled, refunded or expired, as AccountView formats them.
    /// </summary>
    public string Status { get; set; } = "";

    public string? PaymentUrl { get; set; }
}
