/*
 * Data shapes for config spaces. They cover string constants for the kinds of space and the fixed
 * id of the user's own space, and a record per space with its name, kind, optional source-package
 * details and UTC timestamps. They also cover the index that lists every space with its active and
 * default ids, and the metadata returned for a shared package code.
 */
namespace GameMicSoundboard.App.Models;

public static class ConfigSpaceKinds
{
    public const string Self = "Self";
    public const string Blank = "Blank";
    public const string Package = "Package";
    public const string Copy = "Copy";
}

public static class ConfigSpaceServiceDefaults
{
    public const string SelfSpaceId = "self";
}

public sealed class ConfigSpaceRecord
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>
    /// One of ConfigSpaceKinds.
    /// </summary>
    public string Kind { get; set; } = ConfigSpaceKinds.Blank;

    public string? SourcePackageCode { get; set; }

    public string? SourcePackageName { get; set; }

    public string? SourcePackageVersion { get; set; }

    /// <summary>
    /// Both timestamps start as the time the object is built, so a record read from JSON without
    /// them gets the load time.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Lets the record show as its name wherever it is turned into text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// The contents of config-spaces.json.
/// </summary>
public sealed class ConfigSpaceIndex
{
    public List<ConfigSpaceRecord> Spaces { get; set; } = [];

    public string ActiveSpaceId { get; set; } = "";

    public string DefaultSpaceId { get; set; } = "";
}

/// <summary>
/// What the account service returns for a shared package code.
/// </summary>
public sealed class ConfigPackageMetadata
{
    public string Code { get; set; } = "";

    public string Name { get; set; } = "";

    public string Version { get; set; } = "";

    public string DownloadUrl { get; set; } = "";
}
