namespace GameMicSoundboard.App.Models;

/// <summary>
/// A config space's config.json: device choices, loudness settings and the selected profile.
/// </summary>
public sealed class AppConfig
{
    public AudioNormalizationConfig AudioNormalization { get; set; } = new();

    public AudioDeviceConfig Audio { get; set; } = new();

    /// <summary>
    /// "friendly" is the first of ConfigService.GetDefaultProfiles.
    /// </summary>
    public string SelectedProfileId { get; set; } = "friendly";
}

public sealed class AudioNormalizationConfig
{
    public string Mode { get; set; } = AudioNormalizationModes.Standard;

    public double CustomTargetLufs { get; set; } = -16;

    public bool PeakProtectionEnabled { get; set; } = true;

    public double AutoNormalizeTrimDb { get; set; }
}

public sealed class AudioDeviceConfig
{
    /// <summary>
    /// Null means the system default device, as AudioDeviceManager.GetDevice reads it.
    /// </summary>
    public string? InputDeviceId { get; set; }

    public string? MainOutputDeviceId { get; set; }

    public string? MonitorOutputDeviceId { get; set; }

    public float MicVolume { get; set; } = 1f;

    public float SoundEffectVolume { get; set; } = 1f;

    public float MasterVolume { get; set; } = 1f;

    public bool MonitorSoundEffectsEnabled { get; set; } = true;
}
