using System.Text.Json.Nodes;
using GameMicSoundboard.App.Core;
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Tests;

public sealed class AccountTests : IAsyncLifetime
{
    private const string DisabledPhone = "13800000000";
    private StandIn _standIn = null!;

    public async Task InitializeAsync() => _standIn = await StandIn.StartAsync($"--DisabledAccounts={DisabledPhone}");

    public async Task DisposeAsync() => await _standIn.DisposeAsync();

    [Fact]
    public async Task LoginJob_EmailCodeSignsInOnTheFreeLicenceAndLogoutSignsOut()
    {
        var session = new AccountSession(_standIn.Url);
        var stateChanges = 0;
        session.Auth.StateChanged += (_, _) => stateChanges++;
        // The capitals and trailing space check that the account is trimmed and lower-cased, which
        // the display name below confirms.
        await session.LoginAsync("Player@Example.com ");

        Assert.True(session.Auth.IsLoggedIn);
        Assert.Equal(AccountStatus.Active, session.Auth.AccountStatus);
        Assert.Equal("player@example.com", session.Auth.CurrentUser!.DisplayName);
        Assert.Equal((MembershipState.Free, false), (session.License.Current.State, session.License.Current.IsPendingSync));
        Assert.True(session.Gate.CanAddCategory(0).Allowed);
        Assert.Equal(1, stateChanges);

        session.Auth.Logout();
        Assert.False(session.Auth.IsLoggedIn);
        Assert.Equal(MembershipState.Unknown, session.License.Current.State);
        // Once signed out, every gate answers RequiresLogin rather than applying limits.
        Assert.All(AllGates(session.Gate), result => Assert.True(result.RequiresLogin));
        // Without the token the service refuses the account's routes.
        var refused = await Assert.ThrowsAsync<ApiClientException>(() => session.Client.GetMeAsync());
        Assert.Equal("unauthorized", refused.Code);
    }

    [Fact]
    public async Task Login_WithAWrongCodeFailsWithTheServiceCodeAndStaysSignedOut()
    {
        var session = new AccountSession(_standIn.Url);
        await session.Auth.SendCodeAsync("player@example.com");

        var error = await Assert.ThrowsAsync<ApiClientException>(() => session.Auth.LoginAsync("player@example.com", "wrong"));

        Assert.Equal("invalid_code", error.Code);
        Assert.False(session.Auth.IsLoggedIn);
        // A refused login leaves no token on the client.
        Assert.Null(session.Client.AccessToken);
    }

    [Fact]
    public async Task GatesJob_FreeLimitsApplyAndVipLiftsThem()
    {
        var session = new AccountSession(_standIn.Url);
        await session.LoginAsync("gamer@example.com");
        var gate = session.Gate;

        // 48 existing plus 3 new is 51, above the free limit of 50 that FreeLicense sends, so the
        // gate suggests an upgrade; 47 plus 3 is exactly 50 and is allowed. Categories work the
        // same way with a limit of 10: at 10 a new one is refused, at 9 it is allowed.
        Assert.True(gate.CanAddSoundEffects(48, 3).SuggestsUpgrade);
        Assert.True(gate.CanAddSoundEffects(47, 3).Allowed);
        Assert.False(gate.CanAddCategory(10).Allowed);
        Assert.True(gate.CanAddCategory(9).Allowed);
        Assert.False(gate.CanAddHotkey(10, replacesExisting: false).Allowed);
        // At the hotkey limit of 10, a binding that replaces an existing one is still allowed.
        Assert.True(gate.CanAddHotkey(10, replacesExisting: true).Allowed);
        Assert.True(gate.CanUseAdvancedFeature("配置包导入").SuggestsUpgrade);

        // Only the test itself grants VIP: the stand-in never does.
        session.License.ApplyServerLicense(new LicenseStatus { Plan = "vip", ExpiresAt = DateTimeOffset.Now.AddDays(30) });
        Assert.Equal(MembershipState.VIP, session.License.Current.State);
        Assert.All([gate.CanAddSoundEffects(500, 50), gate.CanAddCategory(100), gate.CanAddHotkey(100, false), gate.CanUseAdvancedFeature("x")], result => Assert.True(result.Allowed));

        // An expiry in the past gives VIPExpired even though State claims VIP and Limits claim
        // unlimited, and the free category limit applies again.
        session.License.ApplyServerLicense(new LicenseStatus { State = MembershipState.VIP, Plan = "vip", ExpiresAt = DateTimeOffset.Now.AddDays(-1), Limits = LicenseLimits.Unlimited });
        Assert.Equal((MembershipState.VIPExpired, "VIP 已过期"), (session.License.Current.State, session.License.Current.PlanText));
        Assert.False(gate.CanAddCategory(10).Allowed);
    }

    [Fact]
    public async Task DisabledAccount_LogsInByPhoneButEveryGateRefusesWithoutAPrompt()
    {
        var session = new AccountSession(_standIn.Url);
        await session.LoginAsync(DisabledPhone);

        Assert.True(session.Auth.IsLoggedIn);
        Assert.True(session.Auth.IsDisabled);
        Assert.Equal(DisabledPhone, session.Auth.CurrentUser!.AccountName);
        // The disabled account is signed in, yet every gate refuses without asking for login or
        // suggesting an upgrade.
        Assert.All(AllGates(session.Gate), result => Assert.False(result.Allowed || result.RequiresLogin || result.SuggestsUpgrade));
    }

    [Fact]
    public async Task LicenceRefresh_SavesTheCacheThatCarriesTheLicenceWhileTheServiceIsAway()
    {
        var session = new AccountSession(_standIn.Url);
        await session.LoginAsync("cache@example.com");
        Assert.Equal(MembershipState.Free, (await session.License.RefreshAsync()).State);
        var cachePath = Path.Combine(session.ConfigDirectory, "license.cache.json");
        Assert.True(File.Exists(cachePath));
        session.License.ApplyServerLicense(new LicenseStatus { Plan = "vip" });

        var gone = await StandIn.StartAsync();
        var goneUrl = gone.Url;
        await gone.DisposeAsync();
        // Sharing the config directory lets the offline session start from the VIP licence applied
        // above.
        var offline = new AccountSession(goneUrl, session.ConfigDirectory);
        Assert.Equal(MembershipState.VIP, offline.License.Current.State);
        var syncError = await offline.License.RefreshAsync();
        Assert.Equal((MembershipState.SyncError, true, true), (syncError.State, syncError.IsFromCache, syncError.IsPendingSync));
        Assert.True(syncError.EffectiveLimits.AdvancedFeatures);

        var cache = JsonNode.Parse(File.ReadAllText(cachePath))!;
        // Moving both timestamps 25 hours back ages the cache enough that the next failed refresh
        // reports SyncRequired and drops advanced features.
        cache["SyncedAt"] = DateTimeOffset.Now.AddHours(-25);
        cache["LastSyncedAt"] = DateTimeOffset.Now.AddHours(-25);
        File.WriteAllText(cachePath, cache.ToJsonString());
        var syncRequired = await offline.License.RefreshAsync();
        Assert.Equal(MembershipState.SyncRequired, syncRequired.State);
        Assert.False(syncRequired.EffectiveLimits.AdvancedFeatures);
        // A new LicenseService on the same directory starts Unknown when the cache has aged this
        // far.
        Assert.Equal(MembershipState.Unknown, new LicenseService(offline.Client, session.ConfigDirectory).Current.State);
    }

    [Fact]
    public async Task ProfileAndOrderJobs_KeepTheNicknameAndLeaveOrdersPending()
    {
        var session = new AccountSession(_standIn.Url);
        await session.LoginAsync("buyer@example.com");

        await session.Auth.UpdateProfileAsync("小明", "data:image/png;base64,AA==");
        Assert.Equal("小明", session.Auth.CurrentUser!.DisplayName);
        Assert.Equal("小明", (await session.Client.GetMeAsync()).Nickname);

        var order = await session.Client.CreateOrderAsync("vip_yearly");
        Assert.Equal("pending", order.Status);
        Assert.Equal("pending", (await session.Client.GetOrderAsync(order.OrderNo)).Status);
        Assert.Equal("order_not_found", (await Assert.ThrowsAsync<ApiClientException>(() => session.Client.GetOrderAsync("SO-unknown"))).Code);
        Assert.Equal(MembershipState.Free, (await session.License.RefreshAsync()).State);
    }

    /// <summary>
    /// Each gate is checked with zero existing items and one new one, so the result depends on
    /// sign-in and account state rather than on the plan's limits.
    /// </summary>
    private static FeatureGateResult[] AllGates(FeatureGateService gate) =>
        [gate.CanAddSoundEffects(0, 1), gate.CanAddCategory(0), gate.CanAddHotkey(0, false), gate.CanUseAdvancedFeature("x")];
}
