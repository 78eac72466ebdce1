using GameMicSoundboard.App.Core;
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
