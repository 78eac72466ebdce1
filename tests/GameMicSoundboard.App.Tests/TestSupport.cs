using AccountService;
using GameMicSoundboard.App.Core;
using Microsoft.AspNetCore.Builder;
using NAudio.Wave;

namespace GameMicSoundboard.App.Tests;

/// <summary>
/// ConfigService finds its folder through XDG_CONFIG_HOME on Linux, a process-wide setting, so
/// every test that makes one runs in this collection, one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppDataCollection
{
    public const string Name = "AppData";
}

public static class TestSupport
{
    /// <summary>
    /// A fresh AppData root for each call, so every ConfigService starts from nothing.
    /// </summary>
    public static ConfigService NewConfigService()
    {
        // GetFolderPath returns an empty path for a folder that does not exist yet.
        var root = NewTempDirectory();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        return new ConfigService();
    }

    public static string NewTempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "gms-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A 1 kHz sine at 44.1 kHz, so playback and analysis go through the resampler as real files do.
    /// A spike, when given, puts one louder sample in the middle.
    /// </summary>
    public static string WriteSineWav(string path, double seconds, float amplitude, float spike = 0)
    {
        var format = WaveFormat.CreateIeeeFloatWaveFormat(44_100, 1);
        var samples = new float[(int)(format.SampleRate * seconds)];
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = amplitude * (float)Math.Sin(2 * Math.PI * 1000 * i / format.SampleRate);
        }

        if (spike > 0 && samples.Length > 0)
        {
            samples[samples.Length / 2] = spike;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new WaveFileWriter(path, format);
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }
}

/// <summary>
/// The account service stand-in, hosted in-process on a free loopback port.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandIn(WebApplication app)
    {
        _app = app;
        Url = app.Urls.First();
    }

    public string Url { get; }

    public static async Task<StandIn> StartAsync(params string[] settings)
    {
        var app = AccountServiceHost.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. settings]);
        await app.StartAsync();
        return new StandIn(app);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

/// <summary>
/// The account classes joined as the program joins them, on their own config folder.
/// </summary>
public sealed class AccountSession
{
    public AccountSession(string baseUrl, string? configDirectory = null)
    {
        ConfigDirectory = configDirectory ?? TestSupport.NewTempDirectory();
        Client = new AuthApiClient(baseUrl);
        License = new LicenseService(Client, ConfigDirectory);
        Auth = new AuthStateService(Client, new SecureTokenStore(ConfigDirectory), License);
        Gate = new FeatureGateService(Auth, License);
    }

    public string ConfigDirectory { get; }
    public AuthApiClient Client { get; }
    public LicenseService License { get; }
    public AuthStateService Auth { get; }
    public FeatureGateService Gate { get; }

    /// <summary>
    /// The stand-in has no mail or SMS, so the code is read from the end of its answer.
    /// </summary>
    public async Task LoginAsync(string account)
    {
        var message = await Auth.SendCodeAsync(account);
        await Auth.LoginAsync(account, message![^6..]);
    }
}
