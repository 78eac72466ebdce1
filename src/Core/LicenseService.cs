/*
 * Keeps the current membership license in memory, seeded at construction from a JSON cache file
 * only when that cache was validated within the last 24 hours, and otherwise set to Unknown.
 * RefreshAsync and ApplyServerLicense pass server results through Normalize, which sets state and
 * limits from the VIP flags, then save the result and raise LicenseChanged. A failed refresh falls
 * back to the cache and marks it as a sync error when fresh or as sync required when stale. Cache
 * reads and writes swallow all exceptions and skip the Unknown, SyncRequired and SyncError states.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Core;

public sealed class LicenseService
{
    /// <summary>
    /// Window in which a cached license still counts as valid, measured from LastSyncedAt, or from
    /// SyncedAt when LastSyncedAt is unset.
    /// </summary>
    private static readonly TimeSpan CacheMaxAge = TimeSpan.FromHours(24);
    private readonly IAuthApiClient _apiClient;
    private readonly string _cachePath;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public LicenseService(IAuthApiClient apiClient, string configDirectory)
    {
        _apiClient = apiClient;
        _cachePath = Path.Combine(configDirectory, "license.cache.json");
        // A missing, unreadable or stale cache leaves the service at Unknown until a refresh or
        // server license arrives.
        Current = LoadValidCachedLicense() ?? LicenseStatus.Unknown();
    }

    public LicenseStatus Current { get; private set; }
    public LicenseLimits CurrentLimits => Current.EffectiveLimits;
    public event EventHandler? LicenseChanged;

    public async Task<LicenseStatus> RefreshAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var license = await _apiClient.RefreshLicenseAsync(cancellationToken);
            Current = Normalize(license);
            Current.IsPendingSync = false;
            Current.IsFromCache = false;
            SaveCache(Current);
        }
        catch
        {
            // Any exception, cancellation included, lands here; cached is null for a missing or
            // unreadable file, so only SyncRequiredFrom can receive null, because a null cache is
            // never fresh.
            var cached = LoadCachedLicense();
            Current = IsCacheFresh(cached)
                ? LicenseStatus.SyncErrorFrom(cached)
                : LicenseStatus.SyncRequiredFrom(cached);
        }

        // Raised on both the success and fallback paths, so listeners see every refresh attempt.
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return Current;
    }

    public void ApplyServerLicense(LicenseStatus license)
    {
        Current = Normalize(license);
        Current.IsPendingSync = false;
        Current.IsFromCache = false;
        SaveCache(Current);
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ResetToUnknown()
    {
        Current = LicenseStatus.Unknown();
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Mutates and returns the same object; the expired flag is checked before the active flag and
    /// wins when both are set. Unknown and SyncError keep their state with Free limits, while
    /// SyncRequired is not exempt and becomes Free.
    /// </summary>
    private LicenseStatus Normalize(LicenseStatus license)
    {
        if (license.IsVipExpired)
        {
            license.State = MembershipState.VIPExpired;
            license.Limits = LicenseLimits.Free;
        }
        else if (license.IsVipActive)
        {
            license.State = MembershipState.VIP;
            license.Limits = LicenseLimits.Unlimited;
        }
        else if (license.State is not (MembershipState.Unknown or MembershipState.SyncError))
        {
            license.State = MembershipState.Free;
            license.Limits = LicenseLimits.Free;
        }
        else
        {
            license.Limits = LicenseLimits.Free;
        }

        // MinValue means unset; stamping it with now makes a license without a sync time count as
        // freshly validated.
        if (license.SyncedAt == DateTimeOffset.MinValue)
        {
            license.SyncedAt = DateTimeOffset.Now;
        }

        if (license.LastSyncedAt == DateTimeOffset.MinValue)
        {
            license.LastSyncedAt = license.SyncedAt;
        }

        return license;
    }

    private LicenseStatus? LoadValidCachedLicense()
    {
        var license = LoadCachedLicense();
        return IsCacheFresh(license) ? license : null;
    }

    private LicenseStatus? LoadCachedLicense()
    {
        try
        {
            if (!File.Exists(_cachePath))
            {
                return null;
            }

            var license = JsonSerializer.Deserialize<LicenseStatus>(File.ReadAllText(_cachePath), JsonOptions);
            // Non-authoritative states are treated as no cache, so they are never restored or
            // rechecked for freshness.
            return license is null || license.State is MembershipState.Unknown or MembershipState.SyncRequired or MembershipState.SyncError
                ? null
                : Normalize(license);
        }
        catch
        {
            return null;
        }
    }

    private void SaveCache(LicenseStatus license)
    {
        try
        {
            // These states are never written, so the file keeps the last good license.
            if (license.State is MembershipState.Unknown or MembershipState.SyncRequired or MembershipState.SyncError)
            {
                return;
            }

            File.WriteAllText(_cachePath, JsonSerializer.Serialize(license, JsonOptions));
        }
        catch
        {
        }
    }

    private static bool IsCacheFresh(LicenseStatus? license)
    {
        if (license is null)
        {
            return false;
        }

        // Example: last validated 25 hours ago gives 25h > 24h, so stale; exactly 24 hours still
        // counts as fresh.
        var lastValidatedAt = license.LastSyncedAt == DateTimeOffset.MinValue ? license.SyncedAt : license.LastSyncedAt;
        return lastValidatedAt != DateTimeOffset.MinValue && DateTimeOffset.Now - lastValidatedAt <= CacheMaxAge;
    }
}
