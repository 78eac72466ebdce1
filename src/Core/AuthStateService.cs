using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Core;

/// <summary>
/// Holds who is signed in. The token lives in the client for this run and in the secure store for
/// the next one; the licence follows every login and logout.
/// </summary>
public sealed class AuthStateService
{
    private readonly AuthApiClient _apiClient;
    private readonly SecureTokenStore _tokenStore;
    private readonly LicenseService _licenseService;

    public AuthStateService(AuthApiClient apiClient, SecureTokenStore tokenStore, LicenseService licenseService)
    {
        _apiClient = apiClient;
        _tokenStore = tokenStore;
        _licenseService = licenseService;
    }

    public event EventHandler? StateChanged;

    public AuthUser? CurrentUser { get; private set; }

    public LoginState LoginState => CurrentUser is null ? LoginState.LoggedOut : LoginState.LoggedIn;

    public AccountStatus AccountStatus => CurrentUser is null
        ? AccountStatus.LoggedOut
        : string.Equals(CurrentUser.Status, "disabled", StringComparison.OrdinalIgnoreCase) ? AccountStatus.Disabled : AccountStatus.Active;

    public bool IsLoggedIn => LoginState == LoginState.LoggedIn;

    public bool IsDisabled => AccountStatus == AccountStatus.Disabled;

    /// <summary>
    /// An account with '@' is an email address; anything else is a phone number.
    /// </summary>
    public Task<string?> SendCodeAsync(string account) => IsEmail(account)
        ? _apiClient.SendEmailCodeAsync(account.Trim())
        : _apiClient.SendSmsCodeAsync(account.Trim());

    public async Task LoginAsync(string account, string code)
    {
        var response = IsEmail(account)
            ? await _apiClient.LoginEmailAsync(account.Trim(), code.Trim())
            : await _apiClient.LoginPhoneAsync(account.Trim(), code.Trim());
        CurrentUser = response.User;
        try
        {
            _tokenStore.SaveToken(response.Token);
        }
        catch
        {
            // DPAPI exists only on Windows; without a stored token the login still holds for this
            // run and only the next start asks again.
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
        if (response.License is not null)
        {
            _licenseService.ApplyServerLicense(response.License);
        }
        else
        {
            await _licenseService.RefreshAsync();
        }
    }

    public async Task RestoreSessionAsync()
    {
        var token = _tokenStore.LoadToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        _apiClient.AccessToken = token;
        try
        {
            CurrentUser = await _apiClient.GetMeAsync();
        }
        catch (ApiClientException)
        {
            // The service rejected the token, so it is dropped and the user starts signed out.
            _apiClient.AccessToken = null;
            _tokenStore.ClearToken();
            return;
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
        await _licenseService.RefreshAsync();
    }

    public void Logout()
    {
        CurrentUser = null;
        _apiClient.AccessToken = null;
        _tokenStore.ClearToken();
        _licenseService.ResetToUnknown();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task UpdateProfileAsync(string? nickname, string? avatarDataUrl)
    {
        CurrentUser = await _apiClient.UpdateProfileAsync(nickname, avatarDataUrl);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private static bool IsEmail(string account) => account.Contains('@');
}
