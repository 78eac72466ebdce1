/*
 * Exercises ConfigService and its SpaceService, each test on a fresh config root from
 * TestSupport.NewConfigService. The tests cover seeding the first space, copying audio into the
 * library, and repairing or replacing bad files on load. They also create, duplicate, rename,
 * switch and delete spaces. Steps inside a test build on files written by earlier steps, so the
 * order of calls matters.
 */
using GameMicSoundboard.App.Core;
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Tests;

[Collection(AppDataCollection.Name)]
public sealed class ConfigServiceTests
{
    [Fact]
    public void LibraryJob_SeedsTheSpaceImportsAudioAndKeepsClips()
    {
        var config = TestSupport.NewConfigService();
        var spaceDirectory = config.SpaceService.ActiveSpaceDirectory;
        Assert.Equal(ConfigSpaceServiceDefaults.SelfSpaceId, config.SpaceService.ActiveSpaceId);
        // A new root is expected to hold all four JSON files inside the active space's folder.
        Assert.All(["config.json", "clips.json", "categories.json", "profiles.json"], file => Assert.True(File.Exists(Path.Combine(spaceDirectory, file))));
        // The seeded defaults select the friendly profile and add six categories; the fallback
        // check later expects the same count of six.
        Assert.Equal("friendly", config.LoadConfig().SelectedProfileId);
        Assert.Equal(6, config.LoadCategories().Count);

        var source = TestSupport.WriteSineWav(Path.Combine(TestSupport.NewTempDirectory(), "boom.wav"), 0.5, 0.3f);
        var first = config.CopyAudioFileToLibrary(source);
        // Copying the same source twice keeps both files: the second takes the next free name,
        // boom_2.wav, instead of overwriting boom.wav.
        var second = config.CopyAudioFileToLibrary(source);
        Assert.Equal(Path.Combine(config.AudioLibraryDirectory, "boom.wav"), first);
        Assert.Equal(Path.Combine(config.AudioLibraryDirectory, "boom_2.wav"), second);
        // A file already in the library is not copied again.
        Assert.Equal(first, config.CopyAudioFileToLibrary(first));
        var text = Path.ChangeExtension(source, ".txt");
        File.WriteAllText(text, "not audio");
        // Only audio is accepted; a .txt file throws NotSupportedException.
        Assert.Throws<NotSupportedException>(() => config.CopyAudioFileToLibrary(text));

        // Clips are saved as b then a, and the load returns them in name order.
        config.SaveClips([new SoundClip { Name = "b", FilePath = second }, new SoundClip { Name = "a", FilePath = first }]);
        Assert.Equal(["a", "b"], config.LoadClips().Select(c => c.Name));
        // Only files inside the library are deleted: the copy goes, while the temp source outside
        // it is refused and stays on disk.
        Assert.True(config.TryDeleteLibraryFile(second));
        Assert.False(config.TryDeleteLibraryFile(source));
        Assert.True(File.Exists(source));
    }

    [Fact]
    public void Load_RaisesLimitsRenamesBuiltInsAndFallsBackOnBadFiles()
    {
        var config = TestSupport.NewConfigService();
        var directory = config.SpaceService.ActiveSpaceDirectory;
        // Each file gets values out of range or against built-in entries, to see what loading
        // repairs.
        File.WriteAllText(Path.Combine(directory, "clips.json"), """[{"id":"c1","name":"x","maxDurationSec":10}]""");
        File.WriteAllText(Path.Combine(directory, "categories.json"), """[{"id":"funny","name":"Funny","volume":1.5},{"id":"mine","name":"Mine"}]""");
        File.WriteAllText(Path.Combine(directory, "profiles.json"), """[{"id":"entertainment","maxClipDurationSec":10},{"id":"ranked","maxClipDurationSec":5}]""");
        File.WriteAllText(Path.Combine(directory, "config.json"), """{"audioNormalization":{"mode":"Loudest","customTargetLufs":-40,"autoNormalizeTrimDb":3}}""");

        // A stored 10 s clip limit comes back raised to 90.
        Assert.Equal(90, config.LoadClips().Single().MaxDurationSec);
        var categories = config.LoadCategories();
        // The built-in funny category gets its built-in name back and its 1.5 volume is brought
        // down to 1; the user's own category keeps its name.
        Assert.Equal(("搞笑", 1f), (categories[0].Name, categories[0].Volume));
        Assert.Equal("Mine", categories[1].Name);
        // Limits are raised per profile: entertainment 10 becomes 300 and ranked 5 becomes 30.
        Assert.Equal([300, 30], config.LoadProfiles().Select(p => p.MaxClipDurationSec));
        var normalization = config.LoadConfig().AudioNormalization;
        // The mode Loudest loads as Standard, the -40 custom target as -30 and the 3 dB trim as 0.
        Assert.Equal((AudioNormalizationModes.Standard, -30d, 0d), (normalization.Mode, normalization.CustomTargetLufs, normalization.AutoNormalizeTrimDb));

        // A file that is not JSON, or a config.json holding null, falls back to defaults instead
        // of throwing.
        File.WriteAllText(Path.Combine(directory, "categories.json"), "{ not json");
        File.WriteAllText(Path.Combine(directory, "config.json"), "null");
        Assert.Equal(6, config.LoadCategories().Count);
        Assert.NotNull(config.LoadConfig().AudioNormalization);
    }

    [Fact]
    public void SpacesJob_CreateDuplicateRenameSwitchAndDelete()
    {
        var config = TestSupport.NewConfigService();
        var spaces = config.SpaceService;
        // The self space gets one clip with audio in its own library, for the duplicate to carry
        // over.
        var selfFile = config.CopyAudioFileToLibrary(TestSupport.WriteSineWav(Path.Combine(TestSupport.NewTempDirectory(), "quiet.wav"), 0.2, 0.3f));
        config.SaveClips([new SoundClip { Name = "self clip", FilePath = selfFile }]);

        var blank = spaces.CreateBlankSpace("Match");
        // A blank space starts with no clips but still gets its profiles.json.
        config.SwitchSpace(blank.Id);
        Assert.Empty(config.LoadClips());
        Assert.True(File.Exists(Path.Combine(spaces.ActiveSpaceDirectory, "profiles.json")));

        // Duplicating under a name already in use appends a number, so Match becomes Match 2.
        var copy = spaces.DuplicateSpace(spaces.GetSpace("self")!, "Match");
        Assert.Equal("Match 2", copy.Name);
        // The copy's clip plays its own file, which outlives the source's.
        config.SwitchSpace("self");
        Assert.True(config.TryDeleteLibraryFile(selfFile));
        config.SwitchSpace(copy.Id);
        var copiedClip = config.LoadClips().Single();
        Assert.Equal("self clip", copiedClip.Name);
        Assert.True(config.IsInAudioLibrary(copiedClip.FilePath) && File.Exists(copiedClip.FilePath));

        // A whitespace-only name is replaced by the default space name.
        spaces.RenameSpace(copy.Id, "  ");
        Assert.Equal("新配置", spaces.GetSpace(copy.Id)!.Name);
        spaces.SetDefaultSpace(copy.Id);

        // Deleting the active and default space moves both to the first one left.
        Assert.Equal("self", spaces.DeleteSpace(copy.Id).Id);
        Assert.Equal(("self", "self"), (spaces.ActiveSpaceId, spaces.DefaultSpaceId));
        // Deleting a space also removes its folder from disk.
        Assert.False(Directory.Exists(spaces.GetSpaceDirectory(copy.Id)));
        spaces.DeleteSpace(blank.Id);
        // Self is the last space left, so deleting it throws; switching to the deleted blank space
        // throws too.
        Assert.Throws<InvalidOperationException>(() => spaces.DeleteSpace("self"));
        Assert.Throws<InvalidOperationException>(() => config.SwitchSpace(blank.Id));

        // The index is read back by the next start.
        Assert.Equal("self", new ConfigService().SpaceService.Spaces.Single().Id);

        // Legacy root files stay after migration. With "self" deleted they go to the first space,
        // which takes them again at every start while it has no clips.json, keeping what it has.
        File.WriteAllText(Path.Combine(config.ConfigDirectory, "config.json"), "{}");
        var restarted = new ConfigService();
        // First is created before Second, so once self is deleted it is the first space and takes
        // the legacy root files.
        var first = restarted.SpaceService.CreateBlankSpace("First");
        restarted.SwitchSpace(restarted.SpaceService.CreateBlankSpace("Second").Id);
        restarted.SpaceService.DeleteSpace("self");
        // Two more starts repeat the migration, and First's config.json must still be there
        // afterwards.
        new ConfigService();
        new ConfigService();
        Assert.True(File.Exists(Path.Combine(restarted.SpaceService.GetSpaceDirectory(first.Id), "config.json")));
    }
}
