using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Core;

/// <summary>
/// Talks to the online account service over JSON. Every answer that is not a success becomes an
/// ApiClientException carrying the service's own code and message.
/// </summary>
public sealed class AuthApiClient : IAuthApiClient, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly HttpClient _httpClient;

    public AuthApiClient(string baseUrl)
    {
        _httpClient = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// The bearer token sent with every call; a successful login sets it.
    /// </summary>
    public string? AccessToken { get; set; }

    public async Task<string?> SendEmailCodeAsync(string email, CancellationToken cancellationToken = default) =>
        (await SendAsync<MessageResponse>(HttpMethod.Post, "api/auth/email/code", new { email }, cancellationToken)).Message;

    public async Task<string?> SendSmsCodeAsync(string phone, CancellationToken cancellationToken = default) =>
        (await SendAsync<MessageResponse>(HttpMethod.Post, "api/auth/sms/code", new { phone }, cancellationToken)).Message;

    public Task<LoginResponse> LoginEmailAsync(string email, string code, CancellationToken cancellationToken = default) =>
        LoginAsync("api/auth/email/login", new { email, code }, cancellationToken);

    public Task<LoginResponse> LoginPhoneAsync(string phone, string code, CancellationToken cancellationToken = default) =>
        LoginAsync("api/auth/phone/login", new { phone, code }, cancellationToken);

    public Task<AuthUser> GetMeAsync(CancellationToken cancellationToken = default) =>
        SendAsync<AuthUser>(HttpMethod.Get, "api/me", null, cancellationToken);

    public Task<AuthUser> UpdateProfileAsync(string? nickname, string? avatarDataUrl, CancellationToken cancellationToken = default) =>
        SendAsync<AuthUser>(HttpMethod.Put, "api/me/profile", new { nickname, avatarDataUrl }, cancellationToken);

    public Task<LicenseStatus> RefreshLicenseAsync(CancellationToken cancellationToken = default) =>
        SendAsync<LicenseStatus>(HttpMethod.Get, "api/license", null, cancellationToken);

    public Task<OrderResponse> CreateOrderAsync(string plan, CancellationToken cancellationToken = default) =>
        SendAsync<OrderResponse>(HttpMethod.Post, "api/orders", new { plan }, cancellationToken);

    public Task<OrderResponse> GetOrderAsync(string orderNo, CancellationToken cancellationToken = default) =>
        SendAsync<OrderResponse>(HttpMethod.Get, $"api/orders/{Uri.EscapeDataString(orderNo)}", null, cancellationToken);

    public Task<ConfigPackageMetadata> ResolveConfigPackageAsync(string code, CancellationToken cancellationToken = default) =>
        SendAsync<ConfigPackageMetadata>(HttpMethod.Get, $"api/config-packages/{Uri.EscapeDataString(code.Trim())}", null, cancellationToken);

    /// <summary>
    /// Saves the package to a temporary zip file, which the caller deletes after importing it. The
    /// download address may be on another host, so the bearer token is not sent with it.
    /// </summary>
    public async Task<string> DownloadConfigPackageAsync(ConfigPackageMetadata package, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(package.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var path = Path.Combine(Path.GetTempPath(), $"config-package-{Guid.NewGuid():N}.zip");
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file, cancellationToken);
        return path;
    }

    public void Dispose() => _httpClient.Dispose();

    private async Task<LoginResponse> LoginAsync(string path, object body, CancellationToken cancellationToken)
    {
        var response = await SendAsync<LoginResponse>(HttpMethod.Post, path, body, cancellationToken);
        AccessToken = response.Token;
        return response;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        // The token goes with each request rather than as a default header, so a change of
        // AccessToken applies to the next call at once.
        if (!string.IsNullOrWhiteSpace(AccessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
            ?? throw new ApiClientException("empty_response", "服务器返回了空响应。");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        ErrorResponse? error = null;
        try
        {
            error = await response.Content.ReadFromJsonAsync<ErrorResponse>(JsonOptions, cancellationToken);
        }
        catch (JsonException)
        {
            // A body that is not the service's error JSON falls back to the status code below.
        }

        throw new ApiClientException(
            string.IsNullOrWhiteSpace(error?.Code) ? ((int)response.StatusCode).ToString() : error.Code,
            string.IsNullOrWhiteSpace(error?.Message) ? $"服务器请求失败（{(int)response.StatusCode}）。" : error.Message);
    }

    private sealed record MessageResponse(string? Message);

    private sealed record ErrorResponse(string? Code, string? Message);
}
