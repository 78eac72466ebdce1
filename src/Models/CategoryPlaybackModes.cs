namespace GameMicSoundboard.App.Models;

/// <summary>
/// Canonical values for a category's playback mode, stored as plain strings.
/// </summary>
public static class CategoryPlaybackModes
{
    public const string Random = "Random";
    public const string Sequential = "Sequential";
}
