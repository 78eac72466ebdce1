namespace GameMicSoundboard.App.Models;

/// <summary>
/// The loudness modes kept by ConfigService.NormalizeAudioNormalizationConfig, stored as plain
/// strings.
/// </summary>
public static class AudioNormalizationModes
{
    public const string Off = "Off";
    public const string VeryQuiet = "VeryQuiet";
    public const string Quiet = "Quiet";
    public const string Standard = "Standard";
    public const string Loud = "Loud";
    public const string VeryLoud = "VeryLoud";
    public const string Custom = "Custom";

    public static bool IsEnabled(AudioNormalizationConfig config) => config.Mode != Off;

    /// <summary>
    /// The custom target is clamped to the same -24..-10 range that LoudnessAnalysisQueue snapshots
    /// with, so a stored result still matches NeedsAnalysis. Standard's -16 is also the default of
    /// LoudnessAnalysisCache.TargetLufs.
    /// </summary>
    public static double GetTargetLufs(AudioNormalizationConfig config) => config.Mode switch
    {
        VeryQuiet => -24,
        Quiet => -20,
        Loud => -14,
        VeryLoud => -12,
        Custom => Math.Clamp(config.CustomTargetLufs, -24d, -10d),
        _ => -16
    };
}
