namespace GameMicSoundboard.App.Models;

/// <summary>
/// One global hotkey: ActionId tells whether it plays a clip (ClipId) or a category (CategoryId).
/// </summary>
public sealed class HotkeyBinding
{
    public const string PlayClipAction = "PlayClip";
    public const string PlayCategoryAction = "PlayCategory";

    public string ActionId { get; init; } = "";

    public string? ClipId { get; init; }

    public string? CategoryId { get; init; }

    public string Gesture { get; init; } = "";
}
