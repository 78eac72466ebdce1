// STAND-IN for the program's online account service (sign-in, licence and billing), which can't be
// had here. It serves exactly the routes that GameMicSoundboard.App's AuthApiClient calls, with the
// same JSON, and keeps everything in memory. It sends no mail or SMS: a login code is printed on the
// console and returned in the answer. As a licence and billing stand-in it never grants VIP and
// never marks an order paid. Shared config packages are the zip files in its PackagesDirectory.
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace AccountService;

public static class AccountServiceHost
{
    /// <summary>
    /// Builds the stand-in from command-line style arguments (--urls, --DisabledAccounts=a,b,
    /// --PackagesDirectory=folder);
    /// tests host it in-process with --urls http://127.0.0.1:0.
    /// </summary>
    public static WebApplication Create(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var store = new AccountStore(app.Configuration["DisabledAccounts"]);

        app.MapPost("/api/auth/email/code", (AccountRequest request) => SendCode(store, request.Email));
        app.MapPost("/api/auth/sms/code", (AccountRequest request) => SendCode(store, request.Phone));
        app.MapPost("/api/auth/email/login", (AccountRequest request) => Login(store, request.Email, request.Code, isEmail: true));
        app.MapPost("/api/auth/phone/login", (AccountRequest request) => Login(store, request.Phone, request.Code, isEmail: false));
        app.MapGet("/api/me", (HttpRequest http) => WithUser(store, http, user => Results.Ok(user)));
        app.MapPut("/api/me/profile", (HttpRequest http, ProfileRequest request) => WithUser(store, http, user =>
        {
            store.UpdateProfile(user, request.Nickname, request.AvatarDataUrl);
            return Results.Ok(user);
        }));
        app.MapGet("/api/license", (HttpRequest http) => WithUser(store, http, _ => Results.Ok(FreeLicense())));
        app.MapPost("/api/orders", (HttpRequest http, OrderRequest request) => WithUser(store, http, user => Results.Ok(store.CreateOrder(user))));
        app.MapGet("/api/orders/{orderNo}", (HttpRequest http, string orderNo) => WithUser(store, http, user =>
            store.FindOrder(user, orderNo) is { } order ? Results.Ok(order) : Error(404, "order_not_found", "订单不存在。")));
        var packagesDirectory = app.Configuration["PackagesDirectory"];
        app.MapGet("/api/config-packages/{code}", (HttpRequest http, string code) => FindPackage(packagesDirectory, code) is { } path
            ? Results.Ok(new
            {
                code,
                name = Path.GetFileNameWithoutExtension(path),
                version = File.GetLastWriteTimeUtc(path).ToString("yyyyMMddHHmmss"),
                downloadUrl = $"{http.Scheme}://{http.Host}/api/config-packages/{Uri.EscapeDataString(code)}/download"
            })
            : PackageNotFound());
        app.MapGet("/api/config-packages/{code}/download", (string code) => FindPackage(packagesDirectory, code) is { } path
            ? Results.File(path, "application/zip")
            : PackageNotFound());
        return app;
    }

    /// <summary>
    /// Packages are the files &lt;code&gt;.zip in the folder named by the setting PackagesDirectory; a
    /// code is only letters, digits, '-' and '_', so it never leaves that folder.
    /// </summary>
    private static string? FindPackage(string? packagesDirectory, string code)
    {
        if (string.IsNullOrWhiteSpace(packagesDirectory) || code.Length == 0 || !code.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))
        {
            return null;
        }

        var path = Path.Combine(Path.GetFullPath(packagesDirectory), code + ".zip");
        return File.Exists(path) ? path : null;
    }

    private static IResult PackageNotFound() => Error(404, "package_not_found", "配置包不存在，请检查分享码。");

    private static IResult SendCode(AccountStore store, string? account)
    {
        if (string.IsNullOrWhiteSpace(account))
        {
            return Error(400, "invalid_account", "请输入邮箱或手机号。");
        }

        var code = store.IssueCode(account);
        Console.WriteLine($"[stand-in] login code for {account.Trim()}: {code}");
        return Results.Ok(new { message = $"验证码：{code}" });
    }

    private static IResult Login(AccountStore store, string? account, string? code, bool isEmail)
    {
        if (string.IsNullOrWhiteSpace(account) || !store.TryUseCode(account, code))
        {
            return Error(400, "invalid_code", "验证码错误或已过期。");
        }

        var user = store.GetOrCreateUser(account, isEmail);
        return Results.Ok(new { token = store.IssueToken(user), user, license = FreeLicense() });
    }

    private static IResult WithUser(AccountStore store, HttpRequest http, Func<StoredUser, IResult> action)
    {
        var header = http.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        return store.FindUserByToken(token) is { } user ? action(user) : Error(401, "unauthorized", "登录已失效，请重新登录。");
    }

    /// <summary>
    /// A licence-server stand-in always refuses VIP: every account is on the free plan.
    /// </summary>
    private static object FreeLicense()
    {
        var now = DateTimeOffset.UtcNow;
        return new
        {
            state = "Free",
            plan = "free",
            expiresAt = (DateTimeOffset?)null,
            syncedAt = now,
            lastSyncedAt = now,
            limits = new { maxSoundEffects = 50, maxCategories = 10, maxHotkeys = 10, advancedFeatures = false }
        };
    }

    private static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);
}

public sealed record AccountRequest(string? Email, string? Phone, string? Code);

public sealed record ProfileRequest(string? Nickname, string? AvatarDataUrl);

public sealed record OrderRequest(string? Plan);

public sealed class StoredUser
{
    public string Id { get; init; } = "";
    public string? Email { get; init; }
    public string? Phone { get; init; }
    public string? Nickname { get; set; }
    public string? AvatarDataUrl { get; set; }
    public string Status { get; set; } = "active";
}

public sealed record StoredOrder(string OrderNo, string Status, string? PaymentUrl, [property: JsonIgnore] string UserId);

/// <summary>
/// All state of the stand-in, behind one lock; accounts are keyed by their trimmed, lower-case
/// email or phone.
/// </summary>
public sealed class AccountStore
{
    private readonly object _gate = new();
    private readonly HashSet<string> _disabledAccounts;
    private readonly Dictionary<string, string> _codes = [];
    private readonly Dictionary<string, StoredUser> _users = [];
    private readonly Dictionary<string, StoredUser> _tokens = [];
    private readonly Dictionary<string, StoredOrder> _orders = [];

    public AccountStore(string? disabledAccounts)
    {
        _disabledAccounts = (disabledAccounts ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Key).ToHashSet();
    }

    public string IssueCode(string account)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_gate) _codes[Key(account)] = code;
        return code;
    }

    /// <summary>
    /// A code works once.
    /// </summary>
    public bool TryUseCode(string account, string? code)
    {
        lock (_gate)
        {
            return _codes.TryGetValue(Key(account), out var issued) && issued == code?.Trim() && _codes.Remove(Key(account));
        }
    }

    public StoredUser GetOrCreateUser(string account, bool isEmail)
    {
        var key = Key(account);
        lock (_gate)
        {
            if (!_users.TryGetValue(key, out var user))
            {
                user = new StoredUser { Id = Guid.NewGuid().ToString("N"), Email = isEmail ? key : null, Phone = isEmail ? null : key };
                _users[key] = user;
            }

            user.Status = _disabledAccounts.Contains(key) ? "disabled" : "active";
            return user;
        }
    }

    public string IssueToken(StoredUser user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (_gate) _tokens[token] = user;
        return token;
    }

    public StoredUser? FindUserByToken(string? token)
    {
        lock (_gate) return token is not null && _tokens.TryGetValue(token, out var user) ? user : null;
    }

    public void UpdateProfile(StoredUser user, string? nickname, string? avatarDataUrl)
    {
        lock (_gate)
        {
            user.Nickname = nickname;
            user.AvatarDataUrl = avatarDataUrl;
        }
    }

    /// <summary>
    /// A billing stand-in answers unpaid: an order stays pending and has no payment page.
    /// </summary>
    public StoredOrder CreateOrder(StoredUser user)
    {
        var order = new StoredOrder($"SO{Convert.ToHexString(RandomNumberGenerator.GetBytes(8))}", "pending", null, user.Id);
        lock (_gate) _orders[order.OrderNo] = order;
        return order;
    }

    public StoredOrder? FindOrder(StoredUser user, string orderNo)
    {
        lock (_gate) return _orders.TryGetValue(orderNo, out var order) && order.UserId == user.Id ? order : null;
    }

    private static string Key(string account) => account.Trim().ToLowerInvariant();
}
