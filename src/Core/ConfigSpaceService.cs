/*
 * Keeps an index of named configuration spaces in a JSON file in the root directory, with one
 * folder per space under the Spaces folder holding that space's JSON files and an AudioLibrary
 * folder. The constructor loads the index, falling back to an empty one on any read or parse
 * error. NormalizeIndex then makes sure there is at least one space and that the active and
 * default ids name existing spaces. Each public method that changes the index saves it straight
 * away. EnsureInitializedFromLegacyRoot backs up config files found in the root and copies them
 * into a space once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Core;

public sealed class ConfigSpaceService
{
    private const string IndexFileName = "config-spaces.json";
    private const string SpacesDirectoryName = "Spaces";

    private readonly string _rootDirectory;
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// Replaced by LoadOrCreateIndex in the constructor; every member reads and writes through this
    /// one object.
    /// </summary>
    private ConfigSpaceIndex _index = new();

    public ConfigSpaceService(string rootDirectory, JsonSerializerOptions jsonOptions)
    {
        _rootDirectory = rootDirectory;
        _jsonOptions = jsonOptions;

        Directory.CreateDirectory(SpacesDirectory);
        // After this call the index holds at least one space, so the Spaces[0] fallbacks below can
        // index safely.
        LoadOrCreateIndex();
    }

    public string SpacesDirectory => Path.Combine(_rootDirectory, SpacesDirectoryName);
    public string ActiveSpaceId => _index.ActiveSpaceId;
    public string DefaultSpaceId => _index.DefaultSpaceId;
    /// <summary>
    /// Falls back to the first space if the active id has no match; NormalizeIndex keeps the list
    /// non-empty, so this never indexes an empty list.
    /// </summary>
    public ConfigSpaceRecord ActiveSpace => GetSpace(_index.ActiveSpaceId) ?? _index.Spaces[0];
    public string ActiveSpaceDirectory => GetSpaceDirectory(ActiveSpace.Id);
    public string ActiveAudioLibraryDirectory => Path.Combine(ActiveSpaceDirectory, "AudioLibrary");
    public IReadOnlyList<ConfigSpaceRecord> Spaces => _index.Spaces;

    /// <summary>
    /// Safe to call on every start: folders are created only when missing, and the legacy copy runs
    /// only while the target space has no clips.json.
    /// </summary>
    public void EnsureInitializedFromLegacyRoot()
    {
        if (_index.Spaces.Count == 0)
        {
            var selfSpace = new ConfigSpaceRecord
            {
                Id = ConfigSpaceServiceDefaults.SelfSpaceId,
                Name = "自我配置",
                Kind = ConfigSpaceKinds.Self
            };
            _index.Spaces.Add(selfSpace);
            _index.ActiveSpaceId = selfSpace.Id;
            _index.DefaultSpaceId = selfSpace.Id;
        }

        NormalizeIndex();

        // The target is the space whose id matches SelfSpaceId, ignoring case, or else the first
        // space.
        var migrationSpace = GetSpace(ConfigSpaceServiceDefaults.SelfSpaceId) ?? _index.Spaces[0];
        var spaceDirectory = GetSpaceDirectory(migrationSpace.Id);
        Directory.CreateDirectory(spaceDirectory);
        Directory.CreateDirectory(Path.Combine(spaceDirectory, "AudioLibrary"));

        // clips.json alone marks the space as already configured; if it exists, no legacy file is
        // copied even when others are missing from the space.
        var hasSelfConfig = File.Exists(Path.Combine(spaceDirectory, "clips.json"));
        if (!hasSelfConfig && HasLegacyRootConfig())
        {
            // The backup is taken before copying, so the root files are preserved whatever the
            // copy does.
            BackupLegacyRoot();
            CopyLegacyRootIntoSpace(spaceDirectory);
        }

        SaveIndex();
    }

    public string GetSpaceDirectory(string spaceId)
    {
        // GUID ids in "N" format are 32 hex digits and pass through sanitizing unchanged.
        return Path.Combine(SpacesDirectory, SanitizeDirectoryName(spaceId));
    }

    public ConfigSpaceRecord? GetSpace(string id)
    {
        // Match is case-insensitive and returns the first hit, or null when no space has this id.
        return _index.Spaces.FirstOrDefault(space => string.Equals(space.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public void SetActiveSpace(string id)
    {
        if (GetSpace(id) is null)
        {
            throw new InvalidOperationException("配置空间不存在。");
        }

        // Stores the id as passed, which may differ in letter case from the record's own Id.
        _index.ActiveSpaceId = id;
        SaveIndex();
    }

    public void SetDefaultSpace(string id)
    {
        if (GetSpace(id) is null)
        {
            throw new InvalidOperationException("配置空间不存在。");
        }

        _index.DefaultSpaceId = id;
        SaveIndex();
    }

    /// <summary>
    /// Folders are created before the index is saved, so a saved space always has its directory.
    /// </summary>
    public ConfigSpaceRecord CreateBlankSpace(string name)
    {
        var space = new ConfigSpaceRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = EnsureUniqueName(name),
            Kind = ConfigSpaceKinds.Blank
        };

        _index.Spaces.Add(space);
        Directory.CreateDirectory(GetSpaceDirectory(space.Id));
        Directory.CreateDirectory(Path.Combine(GetSpaceDirectory(space.Id), "AudioLibrary"));
        SaveIndex();
        return space;
    }

    public ConfigSpaceRecord CreatePackageSpace(string name, string code, string packageName, string version)
    {
        var space = new ConfigSpaceRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = EnsureUniqueName(name),
            Kind = ConfigSpaceKinds.Package,
            SourcePackageCode = code,
            SourcePackageName = packageName,
            SourcePackageVersion = version
        };

        _index.Spaces.Add(space);
        Directory.CreateDirectory(GetSpaceDirectory(space.Id));
        Directory.CreateDirectory(Path.Combine(GetSpaceDirectory(space.Id), "AudioLibrary"));
        SaveIndex();
        return space;
    }

    /// <summary>
    /// Kind becomes Copy whatever the source's kind was; only the source-package fields carry over.
    /// </summary>
    public ConfigSpaceRecord DuplicateSpace(ConfigSpaceRecord source, string name)
    {
        var copy = new ConfigSpaceRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = EnsureUniqueName(name),
            Kind = ConfigSpaceKinds.Copy,
            SourcePackageCode = source.SourcePackageCode,
            SourcePackageName = source.SourcePackageName,
            SourcePackageVersion = source.SourcePackageVersion
        };

        // Files are copied before the record is added, so if copying throws, the index is left
        // without the new space.
        CopySpaceContents(source.Id, copy.Id);
        _index.Spaces.Add(copy);
        SaveIndex();
        return copy;
    }

    public void RenameSpace(string id, string name)
    {
        var space = GetSpace(id) ?? throw new InvalidOperationException("配置空间不存在。");
        // Passing the space's own id lets it keep its current name without gaining a numeric
        // suffix.
        space.Name = EnsureUniqueName(name, id);
        space.UpdatedAtUtc = DateTime.UtcNow;
        SaveIndex();
    }

    public ConfigSpaceRecord DeleteSpace(string id)
    {
        // Refusing to remove the last space keeps the Spaces[0] fallbacks valid.
        if (_index.Spaces.Count <= 1)
        {
            throw new InvalidOperationException("至少需要保留一个配置空间。");
        }

        var space = GetSpace(id) ?? throw new InvalidOperationException("配置空间不存在。");
        _index.Spaces.Remove(space);

        try
        {
            // Any failure is ignored, so the record is dropped even if the folder, or part of it,
            // stays on disk.
            Directory.Delete(GetSpaceDirectory(id), recursive: true);
        }
        catch
        {
        }

        if (string.Equals(_index.ActiveSpaceId, id, StringComparison.OrdinalIgnoreCase))
        {
            // Activity falls to whichever space is now first in the list.
            _index.ActiveSpaceId = _index.Spaces[0].Id;
        }

        if (string.Equals(_index.DefaultSpaceId, id, StringComparison.OrdinalIgnoreCase))
        {
            // If the deleted space was both active and default, both end up on the first remaining
            // space.
            _index.DefaultSpaceId = _index.ActiveSpaceId;
        }

        SaveIndex();
        return ActiveSpace;
    }

    public void MarkSpaceUpdated(string id)
    {
        var space = GetSpace(id);
        if (space is null)
        {
            // An unknown id is ignored without error and nothing is saved.
            return;
        }

        space.UpdatedAtUtc = DateTime.UtcNow;
        SaveIndex();
    }

    public void CopySpaceContents(string sourceSpaceId, string destinationSpaceId)
    {
        var destinationDirectory = GetSpaceDirectory(destinationSpaceId);
        // Files with the same name in the destination are overwritten; extra files already there
        // are kept.
        CopyDirectory(GetSpaceDirectory(sourceSpaceId), destinationDirectory);

        // The copied clips.json still names the source's library, so each clip under it is pointed
        // at the same relative path in the copy's own library; deleting a file in one space then
        // leaves the other space's clip playable.
        var clipsPath = Path.Combine(destinationDirectory, "clips.json");
        List<SoundClip>? clips;
        try
        {
            clips = JsonSerializer.Deserialize<List<SoundClip>>(File.ReadAllText(clipsPath), _jsonOptions);
        }
        catch
        {
            // A missing or unreadable clips.json has no paths to repoint.
            return;
        }

        var sourceLibrary = Path.GetFullPath(Path.Combine(GetSpaceDirectory(sourceSpaceId), "AudioLibrary"));
        foreach (var clip in clips ?? [])
        {
            // The separator suffix stops a sibling such as "AudioLibrary2" from matching. Example:
            // a clip at Spaces\a\AudioLibrary\x\y.wav gets relative path x\y.wav and becomes
            // Spaces\b\AudioLibrary\x\y.wav. Clips outside the source library keep their path.
            if (!string.IsNullOrWhiteSpace(clip.FilePath) &&
                Path.GetFullPath(clip.FilePath).StartsWith(sourceLibrary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                clip.FilePath = Path.Combine(destinationDirectory, "AudioLibrary", Path.GetRelativePath(sourceLibrary, clip.FilePath));
            }
        }

        File.WriteAllText(clipsPath, JsonSerializer.Serialize(clips, _jsonOptions));
    }

    private void LoadOrCreateIndex()
    {
        var path = IndexPath;
        try
        {
            // A missing index file leaves the empty default index in place.
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                _index = JsonSerializer.Deserialize<ConfigSpaceIndex>(json, _jsonOptions) ?? new ConfigSpaceIndex();
            }
        }
        catch
        {
            _index = new ConfigSpaceIndex();
        }

        NormalizeIndex();
    }

    /// <summary>
    /// Order matters: the default id is fixed first, so an invalid active id can then fall back to
    /// the now-valid default before the first space.
    /// </summary>
    private void NormalizeIndex()
    {
        _index.Spaces ??= [];
        if (_index.Spaces.Count == 0)
        {
            _index.Spaces.Add(new ConfigSpaceRecord
            {
                Id = ConfigSpaceServiceDefaults.SelfSpaceId,
                Name = "自我配置",
                Kind = ConfigSpaceKinds.Self
            });
        }

        if (GetSpace(_index.DefaultSpaceId) is null)
        {
            _index.DefaultSpaceId = _index.Spaces[0].Id;
        }

        if (GetSpace(_index.ActiveSpaceId) is null)
        {
            _index.ActiveSpaceId = GetSpace(_index.DefaultSpaceId)?.Id ?? _index.Spaces[0].Id;
        }
    }

    private string IndexPath => Path.Combine(_rootDirectory, IndexFileName);

    private void SaveIndex()
    {
        // Normalizing before every write means the saved file always names existing active and
        // default spaces.
        NormalizeIndex();
        Directory.CreateDirectory(_rootDirectory);
        File.WriteAllText(IndexPath, JsonSerializer.Serialize(_index, _jsonOptions));
    }

    /// <summary>
    /// Any one of these files, or the AudioLibrary folder, is enough to start a migration.
    /// </summary>
    private bool HasLegacyRootConfig()
    {
        return File.Exists(Path.Combine(_rootDirectory, "clips.json")) ||
               File.Exists(Path.Combine(_rootDirectory, "categories.json")) ||
               File.Exists(Path.Combine(_rootDirectory, "config.json")) ||
               File.Exists(Path.Combine(_rootDirectory, "profiles.json")) ||
               Directory.Exists(Path.Combine(_rootDirectory, "AudioLibrary"));
    }

    private void BackupLegacyRoot()
    {
        // The folder name uses the UTC time to the second, so two backups in the same second share
        // a folder and the later copies overwrite the earlier ones.
        var backupDirectory = Path.Combine(_rootDirectory, "Backups", $"legacy-root-{DateTime.UtcNow:yyyyMMddHHmmss}");
        Directory.CreateDirectory(backupDirectory);

        // Only these four JSON files are backed up; the root AudioLibrary folder is not.
        foreach (var fileName in new[] { "config.json", "clips.json", "categories.json", "profiles.json" })
        {
            var source = Path.Combine(_rootDirectory, fileName);
            if (File.Exists(source))
            {
                File.Copy(source, Path.Combine(backupDirectory, fileName), overwrite: true);
            }
        }
    }

    private void CopyLegacyRootIntoSpace(string spaceDirectory)
    {
        foreach (var fileName in new[] { "config.json", "clips.json", "categories.json", "profiles.json" })
        {
            var source = Path.Combine(_rootDirectory, fileName);
            if (File.Exists(source) && !File.Exists(Path.Combine(spaceDirectory, fileName)))
            {
                // A file already in the space is kept, so a migration that runs again skips it.
                File.Copy(source, Path.Combine(spaceDirectory, fileName), overwrite: false);
            }
        }

        var sourceLibrary = Path.Combine(_rootDirectory, "AudioLibrary");
        var targetLibrary = Path.Combine(spaceDirectory, "AudioLibrary");
        if (Directory.Exists(sourceLibrary))
        {
            // Unlike the JSON files above, library files are copied with overwrite, so files the
            // space already holds under the same name are replaced.
            CopyDirectory(sourceLibrary, targetLibrary);
        }
    }

    private string EnsureUniqueName(string name, string? existingId = null)
    {
        // A blank or whitespace name is replaced by a fixed default; other names are trimmed.
        var baseName = string.IsNullOrWhiteSpace(name) ? "新配置" : name.Trim();
        var candidate = baseName;
        var index = 2;

        // Example: for "Mix" when "Mix" and "Mix 2" exist, "Mix" and then "Mix 2" are taken, so
        // the result is "Mix 3". Matching ignores case using the current culture, and the space
        // with existingId is skipped.
        while (_index.Spaces.Any(space =>
                   !string.Equals(space.Id, existingId, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(space.Name, candidate, StringComparison.CurrentCultureIgnoreCase)))
        {
            candidate = $"{baseName} {index}";
            index++;
        }

        return candidate;
    }

    private static string SanitizeDirectoryName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes an underscore.
        var clean = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        // A result that is empty or whitespace is replaced with a new random GUID string.
        return string.IsNullOrWhiteSpace(clean) ? Guid.NewGuid().ToString("N") : clean;
    }

    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        // The destination is created even when the source is missing, so callers always end with
        // an existing, possibly empty, folder.
        Directory.CreateDirectory(destinationDirectory);

        if (!Directory.Exists(sourceDirectory))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(sourceDirectory))
        {
            File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.EnumerateDirectories(sourceDirectory))
        {
            CopyDirectory(directory, Path.Combine(destinationDirectory, Path.GetFileName(directory)));
        }
    }
}
