namespace GameMicSoundboard.App.Models;

/// <summary>
/// ToString gives the name, as PlaybackProfile does, so devices show directly in combo boxes.
/// </summary>
public abstract class AudioDevice
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public bool IsVirtualCableLike { get; init; }

    public override string ToString() => Name;
}

public sealed class AudioInputDevice : AudioDevice;

public sealed class AudioOutputDevice : AudioDevice;
