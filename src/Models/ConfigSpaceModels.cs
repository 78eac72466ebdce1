namespace GameMicSoundboard.App.Models;

/// <summary>
/// These values are stored as plain strings. Changing them breaks saved spaces.
/// </summary>
public static class ConfigSpaceKinds
{
    public const string Self = "Self";
    public const string Blank = "Blank";
    public const string Package = "Package";
    public const string Copy = "Copy";
}

public static class ConfigSpaceServiceDefaults
{
    /// <summary>
    /// Fixed identifier for the user's own configuration space.
    /// </summary>
    public const string SelfSpaceId = "self";
}
