/*
 * Decides whether the user may add sound effects, categories or hotkeys, or use an advanced
 * feature, from account state in AuthStateService and plan limits in LicenseService. Each check
 * follows the same order: a disabled account is refused first, a logged-out user then gets a
 * login-required result, and only after that is the plan limit applied, where a limit without a
 * value means unlimited.
 */
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Core;

/// <summary>
/// Message is empty when allowed. The flags tell the caller whether to prompt for login or suggest
/// an upgrade; the disabled-account result sets neither.
/// </summary>
public sealed record FeatureGateResult(bool Allowed, string Message, bool RequiresLogin = false, bool SuggestsUpgrade = false);

public sealed class FeatureGateService
{
    private readonly AuthStateService _authStateService;
    private readonly LicenseService _licenseService;

    public FeatureGateService(AuthStateService authStateService, LicenseService licenseService)
    {
        _authStateService = authStateService;
        _licenseService = licenseService;
    }

    public FeatureGateResult CanAddSoundEffects(int currentCount, int addingCount)
    {
        if (_authStateService.IsDisabled)
        {
            return Disabled();
        }

        if (!_authStateService.IsLoggedIn)
        {
            return LoginRequired("请先登录账号，再导入音效。");
        }

        var maxSoundEffects = CurrentLimits.MaxSoundEffects;
        // The whole batch is judged at once: with a limit of 10 and 8 existing, adding 3 gives 11
        // and is refused, while adding 2 gives 10 and is allowed.
        if (maxSoundEffects.HasValue && currentCount + addingCount > maxSoundEffects.Value)
        {
            return UpgradeRequired($"当前套餐最多允许 {maxSoundEffects.Value} 个音效。已有数据不会删除，升级 VIP 后可继续新增。");
        }

        return Allowed();
    }

    public FeatureGateResult CanAddCategory(int currentCount)
    {
        if (_authStateService.IsDisabled)
        {
            return Disabled();
        }

        if (!_authStateService.IsLoggedIn)
        {
            return LoginRequired("请先登录账号，再新增分类。");
        }

        var maxCategories = CurrentLimits.MaxCategories;
        // Uses >= because one category is being added: with a limit of 5, a current count of 5 is
        // refused.
        if (maxCategories.HasValue && currentCount >= maxCategories.Value)
        {
            return UpgradeRequired($"当前套餐最多允许 {maxCategories.Value} 个分类。已有数据不会删除，升级 VIP 后可继续新增。");
        }

        return Allowed();
    }

    public FeatureGateResult CanAddHotkey(int currentHotkeyCount, bool replacesExisting)
    {
        if (_authStateService.IsDisabled)
        {
            return Disabled();
        }

        if (!_authStateService.IsLoggedIn)
        {
            return LoginRequired("请先登录账号，再设置快捷键。");
        }

        var maxHotkeys = CurrentLimits.MaxHotkeys;
        // Replacing an existing binding does not raise the count, so it is allowed even at the
        // limit.
        if (maxHotkeys.HasValue && !replacesExisting && currentHotkeyCount >= maxHotkeys.Value)
        {
            return UpgradeRequired($"当前套餐最多允许 {maxHotkeys.Value} 个快捷键。已有数据不会删除，升级 VIP 后可继续新增。");
        }

        return Allowed();
    }

    public FeatureGateResult CanUseAdvancedFeature(string featureName)
    {
        if (_authStateService.IsDisabled)
        {
            return Disabled();
        }

        if (!_authStateService.IsLoggedIn)
        {
            return LoginRequired($"请先登录账号，再使用{featureName}。");
        }

        if (!CurrentLimits.AdvancedFeatures)
        {
            return UpgradeRequired($"{featureName} 是 VIP 功能。升级 VIP 后可使用。");
        }

        return Allowed();
    }

    /// <summary>
    /// Read on each call, so a license change takes effect on the next check.
    /// </summary>
    private LicenseLimits CurrentLimits => _licenseService.CurrentLimits;

    private static FeatureGateResult Allowed()
    {
        return new FeatureGateResult(true, string.Empty);
    }

    private static FeatureGateResult LoginRequired(string message)
    {
        return new FeatureGateResult(false, message, RequiresLogin: true);
    }

    private static FeatureGateResult UpgradeRequired(string message)
    {
        return new FeatureGateResult(false, message, SuggestsUpgrade: true);
    }

    private static FeatureGateResult Disabled()
    {
        return new FeatureGateResult(false, "账号已被禁用，请联系管理员。");
    }
}
