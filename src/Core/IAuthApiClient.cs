/*
 * Declares the calls the app makes to the account service. These cover sending a login code by
 * email or SMS, logging in with that code, reading and updating the signed-in user, refreshing the
 * licence, creating and checking payment orders, and turning a shared config package code into its
 * metadata. Every call takes an optional cancellation token.
 */
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Core;

public interface IAuthApiClient
{
    Task<string?> SendEmailCodeAsync(string email, CancellationToken cancellationToken = default);
    Task<string?> SendSmsCodeAsync(string phone, CancellationToken cancellationToken = default);
    Task<LoginResponse> LoginEmailAsync(string email, string code, CancellationToken cancellationToken = default);
    Task<LoginResponse> LoginPhoneAsync(string phone, string code, CancellationToken cancellationToken = default);
    Task<AuthUser> GetMeAsync(CancellationToken cancellationToken = default);
    Task<AuthUser> UpdateProfileAsync(string? nickname, string? avatarDataUrl, CancellationToken cancellationToken = default);
    Task<LicenseStatus> RefreshLicenseAsync(CancellationToken cancellationToken = default);
    Task<OrderResponse> CreateOrderAsync(string plan, CancellationToken cancellationToken = default);
    /// <summary>
    /// Looks an order up by the OrderNo that CreateOrderAsync returned.
    /// </summary>
    Task<OrderResponse> GetOrderAsync(string orderNo, CancellationToken cancellationToken = default);
    Task<ConfigPackageMetadata> ResolveConfigPackageAsync(string code, CancellationToken cancellationToken = default);
}
