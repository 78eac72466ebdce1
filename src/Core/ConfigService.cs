/*
 * Keeps the soundboard's settings, clips, categories and playback profiles as JSON files inside
 * the active config space, and manages the audio library that clip files are copied into. The
 * constructor picks a writable data folder, copies legacy data into it, sets up the space service
 * and repairs old clip paths, in that order, before any file is read. Every path is recomputed
 * from the active space, so switching or importing a space redirects all later loads and saves.
 * Loads repair out-of-range values, and every save also reports the active space to the space
 * service.
 */
using System.Text.Json;
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Core;

public sealed class ConfigService
{
    /// <summary>
    /// Folder created under the chosen app-data root; anything under the legacy name is copied into
    /// it at startup.
    /// </summary>
    private const string AppDataFolderName = "VoxJoy";
    private const string LegacyAppDataFolderName = "GameMicSoundboard";

    /// <summary>
    /// Shared by every read and write, so the files on disk use camelCase, indented property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public string ConfigDirectory { get; }

    public ConfigSpaceService SpaceService { get; }

    public string AudioLibraryDirectory => SpaceService.ActiveAudioLibraryDirectory;

    /// <summary>
    /// These four paths are rebuilt from the active space on each access, so after SwitchSpace they
    /// point into the new space's folder.
    /// </summary>
    private string ConfigPath => Path.Combine(SpaceService.ActiveSpaceDirectory, "config.json");

    private string ClipsPath => Path.Combine(SpaceService.ActiveSpaceDirectory, "clips.json");

    private string CategoriesPath => Path.Combine(SpaceService.ActiveSpaceDirectory, "categories.json");

    private string ProfilesPath => Path.Combine(SpaceService.ActiveSpaceDirectory, "profiles.json");

    public ConfigService()
    {
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The folder must exist before migration copies into it and before the space service is
        // built on it.
        ConfigDirectory = ResolveWritableConfigDirectory(roamingAppData, localAppData);
        Directory.CreateDirectory(ConfigDirectory);
        // Runs before the space service is created, so its legacy-root setup can see the copied
        // files; files already present are not overwritten.
        MigrateLegacyConfig(roamingAppData);
        MigrateLegacyConfig(localAppData);
        SpaceService = new ConfigSpaceService(ConfigDirectory, JsonOptions);
        SpaceService.EnsureInitializedFromLegacyRoot();
        // Needs SpaceService to locate the self space, so it must follow its creation.
        RepairLegacySelfSpaceClipPaths();
        Directory.CreateDirectory(AudioLibraryDirectory);

        EnsureSeedFiles();
    }

    /// <summary>
    /// The check uses only the extension, case-insensitively: "Song.MP3" passes, "song.ogg" does
    /// not.
    /// </summary>
    public static bool IsSupportedAudioFile(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".wav", StringComparison.OrdinalIgnoreCase);
    }

    public string CopyAudioFileToLibrary(string sourceFilePath)
    {
        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException("Source audio file was not found.", sourceFilePath);
        }

        if (!IsSupportedAudioFile(sourceFilePath))
        {
            throw new NotSupportedException("Only mp3 and wav files are supported.");
        }

        var fullSourcePath = Path.GetFullPath(sourceFilePath);
        var fullLibraryPath = Path.GetFullPath(AudioLibraryDirectory);
        // The separator is appended so that a sibling folder such as "AudioLibrary2" does not
        // count as inside the library.
        if (fullSourcePath.StartsWith(fullLibraryPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            // A file already in the library is not copied again; its full path is returned.
            return fullSourcePath;
        }

        var baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(sourceFilePath));
        var extension = Path.GetExtension(sourceFilePath).ToLowerInvariant();
        // The copy never overwrites: GetUniqueLibraryPath picks a free name first.
        var libraryPath = GetUniqueLibraryPath(baseName, extension);
        File.Copy(sourceFilePath, libraryPath);
        return libraryPath;
    }

    public bool IsInAudioLibrary(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        try
        {
            var fullFilePath = Path.GetFullPath(filePath);
            var fullLibraryPath = Path.GetFullPath(AudioLibraryDirectory);
            // The library folder itself also counts as inside, but TryDeleteLibraryFile then
            // rejects it because File.Exists is false for a directory.
            return fullFilePath.StartsWith(fullLibraryPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fullFilePath, fullLibraryPath, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // GetFullPath throws on malformed paths; such input is treated as outside the library.
            return false;
        }
    }

    public bool TryDeleteLibraryFile(string filePath)
    {
        // Files outside the active space's library are never deleted, whatever path the caller
        // passes.
        if (!IsInAudioLibrary(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            File.Delete(filePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public AppConfig LoadConfig()
    {
        var config = LoadJson(ConfigPath, new AppConfig());
        // An older or hand-edited file may lack this section; it is filled with defaults and then
        // clamped.
        config.AudioNormalization ??= new AudioNormalizationConfig();
        NormalizeAudioNormalizationConfig(config.AudioNormalization);
        return config;
    }

    public void SaveConfig(AppConfig config)
    {
        SaveJson(ConfigPath, config);
        SpaceService.MarkSpaceUpdated(SpaceService.ActiveSpaceId);
    }

    public List<SoundClip> LoadClips()
    {
        var clips = LoadJson(ClipsPath, new List<SoundClip>());
        foreach (var clip in clips)
        {
            // Raises any shorter limit to 90 seconds on load, e.g. a stored 45 becomes 90; longer
            // limits are kept.
            if (clip.MaxDurationSec < 90)
            {
                clip.MaxDurationSec = 90;
            }
        }

        return clips;
    }

    public void SaveClips(IEnumerable<SoundClip> clips)
    {
        // Clips are written sorted by name, ignoring case under the current culture, so the file
        // order does not follow the caller's order.
        SaveJson(ClipsPath, clips.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList());
        SpaceService.MarkSpaceUpdated(SpaceService.ActiveSpaceId);
    }

    public List<SoundCategory> LoadCategories()
    {
        var categories = LoadJson(CategoriesPath, GetDefaultCategories());
        var localizedNames = new Dictionary<string, string>
        {
            ["favorites"] = "收藏",
            ["voice_pack"] = "语音包",
            ["bgm"] = "BGM",
            ["funny"] = "搞笑",
            ["tactical"] = "战术",
            ["default"] = "自定义"
        };

        foreach (var category in categories)
        {
            // Built-in ids always get their fixed display name back on load, so a renamed built-in
            // category reverts; other ids keep their stored names.
            if (localizedNames.TryGetValue(category.Id, out var localizedName))
            {
                category.Name = localizedName;
            }

            // A stored volume of 1.5 becomes 1, and -0.2 becomes 0.
            category.Volume = Math.Clamp(category.Volume, 0f, 1f);
        }

        return categories;
    }

    public void SaveCategories(IEnumerable<SoundCategory> categories)
    {
        // Categories are written in SortOrder order.
        SaveJson(CategoriesPath, categories.OrderBy(c => c.SortOrder).ToList());
        SpaceService.MarkSpaceUpdated(SpaceService.ActiveSpaceId);
    }

    public static void NormalizeAudioNormalizationConfig(AudioNormalizationConfig? config)
    {
        if (config == null)
        {
            return;
        }

        // Any value outside the known modes, such as a typo in the file, falls back to Standard.
        config.Mode = config.Mode switch
        {
            AudioNormalizationModes.Off => AudioNormalizationModes.Off,
            AudioNormalizationModes.Quiet => AudioNormalizationModes.Quiet,
            AudioNormalizationModes.VeryLoud => AudioNormalizationModes.VeryLoud,
            AudioNormalizationModes.Standard => AudioNormalizationModes.Standard,
            AudioNormalizationModes.Loud => AudioNormalizationModes.Loud,
            AudioNormalizationModes.VeryQuiet => AudioNormalizationModes.VeryQuiet,
            AudioNormalizationModes.Custom => AudioNormalizationModes.Custom,
            _ => AudioNormalizationModes.Standard
        };
        // E.g. a custom target of -5 LUFS becomes -10, and a trim of +3 dB becomes 0.
        config.CustomTargetLufs = Math.Clamp(config.CustomTargetLufs, -30d, -10d);
        config.AutoNormalizeTrimDb = Math.Clamp(config.AutoNormalizeTrimDb, -12d, 0d);
    }

    public List<PlaybackProfile> LoadProfiles()
    {
        var profiles = LoadJson(ProfilesPath, GetDefaultProfiles());
        foreach (var profile in profiles)
        {
            // The entertainment profile keeps at least 300 seconds and every other profile at
            // least 30: a stored 120 becomes 300 for entertainment, and a stored 10 becomes 30 for
            // any other.
            profile.MaxClipDurationSec = profile.Id == "entertainment"
                ? Math.Max(profile.MaxClipDurationSec, 300)
                : Math.Max(profile.MaxClipDurationSec, 30);
        }

        return profiles;
    }

    public void SaveProfiles(IEnumerable<PlaybackProfile> profiles)
    {
        SaveJson(ProfilesPath, profiles.ToList());
        SpaceService.MarkSpaceUpdated(SpaceService.ActiveSpaceId);
    }

    public void SwitchSpace(string spaceId)
    {
        // The space must be active before the library folder is created and seeding runs, since
        // both use the active paths.
        SpaceService.SetActiveSpace(spaceId);
        Directory.CreateDirectory(AudioLibraryDirectory);
        EnsureSeedFiles();
    }

    public void EnsureActiveSpaceSeedFiles()
    {
        // Recreates the active space's folders and any missing files, e.g. after they were removed
        // on disk.
        Directory.CreateDirectory(SpaceService.ActiveSpaceDirectory);
        Directory.CreateDirectory(AudioLibraryDirectory);
        EnsureSeedFiles();
    }

    /// <summary>
    /// Imports a package zip (clips.json, categories.json, profiles.json and AudioLibrary/) into a
    /// new package space and makes it active. Apply keeps only the package's clips, categories and
    /// profiles; Append starts from a copy of the current space and adds the package's clips and
    /// categories whose ids are not there yet. A config.json in the package is ignored, since device
    /// choices belong to this machine.
    /// </summary>
    public ConfigSpaceRecord ImportConfigPackage(string zipPath, ConfigPackageMetadata package, ConfigPackageImportMode mode)
    {
        // A fresh GUID-named folder under the temp path keeps concurrent or repeated imports
        // apart.
        var packageDirectory = Path.Combine(Path.GetTempPath(), $"config-package-{Guid.NewGuid():N}");
        try
        {
            // The zip is unpacked before the space is created, so a broken package leaves no space.
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, packageDirectory);
            // Captured before SwitchSpace changes the active space, so Append copies from the
            // space that was active when the import began.
            var sourceSpaceId = SpaceService.ActiveSpaceId;
            var space = SpaceService.CreatePackageSpace(package.Name, package.Code, package.Name, package.Version);
            var append = mode == ConfigPackageImportMode.AppendAsNewSpace;
            if (append)
            {
                SpaceService.CopySpaceContents(sourceSpaceId, space.Id);
            }

            // From here on every load, save and library copy targets the new space.
            SwitchSpace(space.Id);
            var packageCategories = LoadJson<List<SoundCategory>?>(Path.Combine(packageDirectory, "categories.json"), null);
            if (packageCategories is not null)
            {
                // For Apply the list starts empty, so only package categories end up in the file;
                // when the package has no categories.json the new space keeps whatever categories
                // file it already has.
                var categories = append ? LoadCategories() : [];
                categories.AddRange(packageCategories.Where(category => categories.All(existing => existing.Id != category.Id)));
                SaveCategories(categories);
            }

            // Append keeps the current space's profiles, so the package's are read only for Apply.
            if (!append && LoadJson<List<PlaybackProfile>?>(Path.Combine(packageDirectory, "profiles.json"), null) is { } packageProfiles)
            {
                SaveProfiles(packageProfiles);
            }

            // Clips are filtered like categories: Apply starts empty, Append keeps the copied
            // clips and skips package clips whose id is already present.
            var clips = append ? LoadClips() : [];
            foreach (var clip in LoadJson(Path.Combine(packageDirectory, "clips.json"), new List<SoundClip>()))
            {
                // Clips whose audio cannot be found inside the package are dropped rather than
                // saved with a broken path.
                var audioPath = FindPackageAudioFile(packageDirectory, clip.FilePath);
                if (audioPath is null || clips.Any(existing => existing.Id == clip.Id))
                {
                    continue;
                }

                // The audio is copied into the new space's library, and the clip is pointed at
                // that copy instead of the author's path.
                clip.FilePath = CopyAudioFileToLibrary(audioPath);
                clips.Add(clip);
            }

            // Always written, so an Apply with no usable clips leaves an empty clip list.
            SaveClips(clips);
            return space;
        }
        finally
        {
            try
            {
                // Runs whether the import succeeds or throws.
                Directory.Delete(packageDirectory, recursive: true);
            }
            catch
            {
                // The unpacked copy is only temporary.
            }
        }
    }

    /// <summary>
    /// Returns a new list on each call, so callers and LoadJson's fallback can change it without
    /// affecting later defaults.
    /// </summary>
    public static List<SoundCategory> GetDefaultCategories()
    {
        return new List<SoundCategory>
        {
            new() { Id = "favorites", Name = "收藏", SortOrder = 0 },
            new() { Id = "voice_pack", Name = "语音包", SortOrder = 1 },
            new() { Id = "bgm", Name = "BGM", SortOrder = 2 },
            new() { Id = "funny", Name = "搞笑", SortOrder = 3 },
            new() { Id = "tactical", Name = "战术", SortOrder = 4 },
            new() { Id = "default", Name = "自定义", SortOrder = 5 }
        };
    }

    public static List<PlaybackProfile> GetDefaultProfiles()
    {
        return new List<PlaybackProfile>
        {
            new()
            {
                Id = "friendly",
                Name = "队友友好模式",
                MasterVolumeLimit = 0.5f,
                MaxClipDurationSec = 30,
                SameClipCooldownMs = 3000,
                GlobalCooldownMs = 1000,
                AllowLoop = false,
                AllowBgmToMainOutput = false,
                LimiterEnabled = true
            },
            new()
            {
                Id = "entertainment",
                Name = "娱乐模式",
                MasterVolumeLimit = 0.7f,
                MaxClipDurationSec = 300,
                SameClipCooldownMs = 1000,
                GlobalCooldownMs = 500,
                AllowLoop = true,
                AllowBgmToMainOutput = true,
                LimiterEnabled = true
            },
            new()
            {
                Id = "ranked",
                Name = "排位安全模式",
                MasterVolumeLimit = 0.45f,
                MaxClipDurationSec = 30,
                SameClipCooldownMs = 5000,
                GlobalCooldownMs = 5000,
                AllowLoop = false,
                AllowBgmToMainOutput = false,
                LimiterEnabled = true
            }
        };
    }

    /// <summary>
    /// Each file is created only if missing, so existing data is never reset; every save here also
    /// reports the space as updated.
    /// </summary>
    private void EnsureSeedFiles()
    {
        if (!File.Exists(ConfigPath))
        {
            SaveConfig(new AppConfig());
        }

        if (!File.Exists(ClipsPath))
        {
            SaveClips([]);
        }

        if (!File.Exists(CategoriesPath))
        {
            SaveCategories(GetDefaultCategories());
        }

        if (!File.Exists(ProfilesPath))
        {
            SaveProfiles(GetDefaultProfiles());
        }
    }

    private void MigrateLegacyConfig(string appDataDirectory)
    {
        // The legacy folder is looked up under the same root that is passed in, and each root is
        // tried separately.
        var legacyDirectory = Path.Combine(appDataDirectory, LegacyAppDataFolderName);
        if (!Directory.Exists(legacyDirectory))
        {
            return;
        }

        try
        {
            CopyDirectory(legacyDirectory, ConfigDirectory);
        }
        catch
        {
            // Legacy data is only a migration aid; startup should not fail if it cannot be copied.
        }
    }

    /// <summary>
    /// Clips of the self space that still point into the root-level AudioLibrary are moved onto the
    /// self space's own library, but only when the file exists there.
    /// </summary>
    private void RepairLegacySelfSpaceClipPaths()
    {
        var legacyLibraryDirectory = Path.Combine(ConfigDirectory, "AudioLibrary");
        if (!Directory.Exists(legacyLibraryDirectory))
        {
            return;
        }

        var selfSpaceDirectory = SpaceService.GetSpaceDirectory(ConfigSpaceServiceDefaults.SelfSpaceId);
        var selfSpaceLibraryDirectory = Path.Combine(selfSpaceDirectory, "AudioLibrary");
        var selfSpaceClipsPath = Path.Combine(selfSpaceDirectory, "clips.json");
        if (!File.Exists(selfSpaceClipsPath))
        {
            return;
        }

        try
        {
            var clips = LoadJson(selfSpaceClipsPath, new List<SoundClip>());
            var fullLegacyLibraryPath = Path.GetFullPath(legacyLibraryDirectory);
            var changed = false;
            foreach (var clip in clips)
            {
                if (string.IsNullOrWhiteSpace(clip.FilePath))
                {
                    continue;
                }

                var fullClipPath = Path.GetFullPath(clip.FilePath);
                // Same separator rule as the library checks: only paths strictly inside the legacy
                // library are rewritten.
                if (!fullClipPath.StartsWith(fullLegacyLibraryPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // E.g. "<root>/AudioLibrary/sub/a.mp3" becomes "<self
                // space>/AudioLibrary/sub/a.mp3".
                var relativePath = Path.GetRelativePath(fullLegacyLibraryPath, fullClipPath);
                var repairedPath = Path.Combine(selfSpaceLibraryDirectory, relativePath);
                if (!File.Exists(repairedPath))
                {
                    continue;
                }

                clip.FilePath = repairedPath;
                changed = true;
            }

            // The file is rewritten only when at least one path changed, and without reporting the
            // space as updated.
            if (changed)
            {
                SaveJson(selfSpaceClipsPath, clips);
            }
        }
        catch
        {
            // Startup repair is best-effort.
        }
    }

    /// <summary>
    /// Tries each non-blank parent in order (roaming, then local app data), then a UserData folder
    /// beside the executable, and finally the temp folder without probing it.
    /// </summary>
    private static string ResolveWritableConfigDirectory(params string[] parentDirectories)
    {
        foreach (var parentDirectory in parentDirectories.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            var directory = Path.Combine(parentDirectory, AppDataFolderName);
            if (CanUseConfigDirectory(directory))
            {
                return directory;
            }
        }

        var fallbackDirectory = Path.Combine(AppContext.BaseDirectory, "UserData");
        if (CanUseConfigDirectory(fallbackDirectory))
        {
            return fallbackDirectory;
        }

        return Path.Combine(Path.GetTempPath(), AppDataFolderName);
    }

    /// <summary>
    /// Existence alone is not enough, so a zero-length probe file is written and deleted to prove
    /// the folder is writable.
    /// </summary>
    private static bool CanUseConfigDirectory(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var probePath = Path.Combine(directory, ".write-test");
            File.WriteAllText(probePath, "");
            File.Delete(probePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies recursively but never overwrites: a file already in the destination wins over the
    /// legacy copy.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        foreach (var filePath in Directory.EnumerateFiles(sourceDirectory))
        {
            var destinationPath = Path.Combine(destinationDirectory, Path.GetFileName(filePath));
            if (!File.Exists(destinationPath))
            {
                File.Copy(filePath, destinationPath, overwrite: false);
            }
        }

        foreach (var childDirectory in Directory.EnumerateDirectories(sourceDirectory))
        {
            var destinationChildDirectory = Path.Combine(destinationDirectory, Path.GetFileName(childDirectory));
            CopyDirectory(childDirectory, destinationChildDirectory);
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or one holding JSON null, yields the fallback
    /// instead of an exception.
    /// </summary>
    private static T LoadJson<T>(string path, T fallback)
    {
        try
        {
            if (!File.Exists(path))
            {
                return fallback;
            }

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<T>(json, JsonOptions) ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private static void SaveJson<T>(string path, T value)
    {
        // Creates the space folder on first write; the paths passed in always include a directory,
        // so GetDirectoryName does not return null here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(value, JsonOptions);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// A package clip names its audio by a path from the author's machine, so only the part below
    /// AudioLibrary, or the bare file name, is looked up, and only inside the package's library.
    /// </summary>
    private static string? FindPackageAudioFile(string packageDirectory, string clipFilePath)
    {
        // Backslashes are normalized first so Windows-style paths split the same way on any
        // platform.
        var normalized = clipFilePath.Replace('\\', '/');
        var marker = normalized.LastIndexOf("AudioLibrary/", StringComparison.OrdinalIgnoreCase);
        // E.g. "D:\Sounds\AudioLibrary\sub\a.mp3" yields "sub/a.mp3"; a path without that marker
        // falls back to "a.mp3".
        var relativePath = marker >= 0 ? normalized[(marker + "AudioLibrary/".Length)..] : Path.GetFileName(normalized);
        var libraryDirectory = Path.GetFullPath(Path.Combine(packageDirectory, "AudioLibrary"));
        var candidate = Path.GetFullPath(Path.Combine(libraryDirectory, relativePath));
        // After full-path resolution the candidate must stay under the package's AudioLibrary, so
        // a "../" in the stored path cannot reach files outside it.
        return candidate.StartsWith(libraryDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
               IsSupportedAudioFile(candidate) && File.Exists(candidate)
            ? candidate
            : null;
    }

    private string GetUniqueLibraryPath(string baseName, string extension)
    {
        // A name left blank after sanitizing becomes "audio".
        var safeBaseName = string.IsNullOrWhiteSpace(baseName) ? "audio" : baseName;
        var path = Path.Combine(AudioLibraryDirectory, safeBaseName + extension);
        var index = 2;
        // E.g. if "kick.wav" exists the next try is "kick_2.wav", then "kick_3.wav", until a free
        // name is found.
        while (File.Exists(path))
        {
            path = Path.Combine(AudioLibraryDirectory, $"{safeBaseName}_{index}{extension}");
            index++;
        }

        return path;
    }

    private static string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Each invalid character becomes an underscore, e.g. "a/b" becomes "a_b"; the invalid set
        // depends on the platform.
        var chars = fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray();
        return new string(chars).Trim();
    }
}
