using System.IO.Compression;
using GameMicSoundboard.App.Core;
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Tests;

[Collection(AppDataCollection.Name)]
public sealed class PackageImportTests : IAsyncLifetime
{
    private const string Code = "TEAM-01";
    private readonly string _packagesDirectory = TestSupport.NewTempDirectory();
    /// <summary>
    /// Set in InitializeAsync; null! only silences the nullable warning until then.
    /// </summary>
    private StandIn _standIn = null!;

    public async Task InitializeAsync()
    {
        // The package's clip names its audio by the author's Windows path, and its config.json
        // would select the ranked profile if it were not ignored.
        var content = TestSupport.NewTempDirectory();
        // The audio sits under AudioLibrary inside the zip, where the import finds it by file
        // name.
        TestSupport.WriteSineWav(Path.Combine(content, "AudioLibrary", "horn.wav"), 0.5, 0.3f);
        File.WriteAllText(Path.Combine(content, "clips.json"), """[{"id":"p1","name":"Horn","categoryId":"pkg","filePath":"C:\\Users\\author\\AppData\\Roaming\\Soundboard\\Spaces\\self\\AudioLibrary\\horn.wav"},{"id":"p2","name":"Lost","filePath":"C:\\lost.wav"},{"id":"p3","name":"Horn again","filePath":"horn.wav"}]""");
        File.WriteAllText(Path.Combine(content, "categories.json"), """[{"id":"pkg","name":"Team","sortOrder":9}]""");
        File.WriteAllText(Path.Combine(content, "config.json"), """{"selectedProfileId":"ranked"}""");
        // The zip is named after the package code that the tests resolve.
        ZipFile.CreateFromDirectory(content, Path.Combine(_packagesDirectory, Code + ".zip"));
        _standIn = await StandIn.StartAsync($"--PackagesDirectory={_packagesDirectory}");
    }

    public async Task DisposeAsync() => await _standIn.DisposeAsync();

    [Fact]
    public async Task ImportJob_ApplyMakesAnActiveSpaceOfOnlyThePackage()
    {
        var config = TestSupport.NewConfigService();
        // The current space's own clip must not survive an apply.
        config.SaveClips([new SoundClip { Id = "own", Name = "Own" }]);

        var space = await ImportAsync(config, ConfigPackageImportMode.ApplyAsNewSpace);

        Assert.Equal((ConfigSpaceKinds.Package, Code, Code), (space.Kind, space.SourcePackageCode, space.Name));
        Assert.Equal(space.Id, config.SpaceService.ActiveSpaceId);
        // Each clip gets its own copy in the new library; the clip without audio is left out.
        var clips = config.LoadClips();
        Assert.Equal(["Horn", "Horn again"], clips.Select(c => c.Name));
        // Both clips name horn.wav, yet each gets its own copy, so the second becomes horn_2.wav.
        Assert.Equal(["horn.wav", "horn_2.wav"], clips.Select(c => Path.GetRelativePath(config.AudioLibraryDirectory, c.FilePath)));
        Assert.All(clips, c => Assert.True(File.Exists(c.FilePath)));
        Assert.Equal("Team", Assert.Single(config.LoadCategories()).Name);
        // Profiles and config come from the defaults, three profiles and the friendly selection,
        // not from the package.
        Assert.Equal(3, config.LoadProfiles().Count);
        Assert.Equal("friendly", config.LoadConfig().SelectedProfileId);
    }

    [Fact]
    public async Task ImportJob_AppendCopiesTheCurrentSpaceAndAddsThePackage()
    {
        var config = TestSupport.NewConfigService();
        var ownFile = config.CopyAudioFileToLibrary(TestSupport.WriteSineWav(Path.Combine(TestSupport.NewTempDirectory(), "own.wav"), 0.2, 0.3f));
        // The current space already holds id p1, the same id as the package's Horn.
        config.SaveClips([new SoundClip { Id = "own", Name = "Own", FilePath = ownFile }, new SoundClip { Id = "p1", Name = "Mine already" }]);

        var space = await ImportAsync(config, ConfigPackageImportMode.AppendAsNewSpace);

        Assert.Equal(space.Id, config.SpaceService.ActiveSpaceId);
        var clips = config.LoadClips();
        // Horn, whose id p1 is already in use, is not added; the list comes back in name order.
        Assert.Equal(["Horn again", "Mine already", "Own"], clips.Select(c => c.Name));
        // The current space's clip moves over with its own copy of the file, which outlives the source's.
        Assert.True(config.IsInAudioLibrary(clips[2].FilePath));
        // The six seeded categories plus the package's Team make seven.
        Assert.Equal(7, config.LoadCategories().Count);
        config.SwitchSpace("self");
        Assert.True(config.TryDeleteLibraryFile(ownFile));
        Assert.True(File.Exists(clips[2].FilePath));
        // The source space is left as it was, with its two clips and six categories.
        Assert.Equal(2, config.LoadClips().Count);
        Assert.Equal(6, config.LoadCategories().Count);
    }

    [Fact]
    public async Task ImportJob_AnUnknownCodeIsRefusedByTheService()
    {
        using var client = new AuthApiClient(_standIn.Url);
        var error = await Assert.ThrowsAsync<ApiClientException>(() => client.ResolveConfigPackageAsync("NOPE"));
        // The refusal surfaces as ApiClientException, carrying the service's error code.
        Assert.Equal("package_not_found", error.Code);
    }

    /// <summary>
    /// Resolve, download and import, as the main window joins them.
    /// </summary>
    private async Task<ConfigSpaceRecord> ImportAsync(ConfigService config, ConfigPackageImportMode mode)
    {
        using var client = new AuthApiClient(_standIn.Url);
        var package = await client.ResolveConfigPackageAsync(Code);
        var zipPath = await client.DownloadConfigPackageAsync(package);
        try
        {
            return config.ImportConfigPackage(zipPath, package, mode);
        }
        finally
        {
            File.Delete(zipPath);
        }
    }
}
