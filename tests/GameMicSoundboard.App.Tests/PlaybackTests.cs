/*
 * Drives SoundClipPlayer and AudioMixerService by pulling samples from their providers by hand, as
 * an output device would, then checks peaks and counts of audible samples. Reads come in blocks of
 * 4,800 samples, a tenth of a second at the 48,000 samples per second the expected counts assume.
 * Each read moves the shared player forward, so earlier peak reads shorten what later counts see.
 * The tests also cover pause, resume and stop, and races between reads and controls.
 * SafetyPolicyService's mode rules and cooldowns are checked too.
 */
using GameMicSoundboard.App.Core;
using GameMicSoundboard.App.Models;
using NAudio.Wave;

namespace GameMicSoundboard.App.Tests;

public sealed class PlaybackTests
{
    private const int BlockSamples = 4_800;
    private readonly string _directory = TestSupport.NewTempDirectory();
    private readonly SoundClipPlayer _player = new();
    private readonly AudioMixerService _mixer = new();
    /// <summary>
    /// Index 1 of the default profiles is used as the entertainment profile.
    /// </summary>
    private readonly PlaybackProfile _entertainment = ConfigService.GetDefaultProfiles()[1];

    [Fact]
    public void PlaybackJob_PlaysAClipIntoTheMicAndMonitorMixesUntilItEnds()
    {
        // 0.53 s is not a whole number of blocks, so the clip ends on a short read.
        var clip = new SoundClip { Name = "boom", FilePath = TestSupport.WriteSineWav(Path.Combine(_directory, "boom.wav"), 0.53, 0.5f) };
        var devices = new AudioDeviceConfig();
        // The main and monitor mixes are built over the player's two outputs, so one Play feeds
        // both.
        var main = _mixer.CreateMainMix(null, _player.MainOutput, devices, _entertainment);
        var monitor = _mixer.CreateMonitorMix(_player.MonitorOutput, devices, _entertainment);

        // The arguments after the clip are a duration cap in seconds and a gain; here they are 30
        // s and unity.
        _player.Play(clip, 30, 1f);
        Assert.Equal("boom", _player.GetPlayingClips().Single().Name);
        // The entertainment profile caps the master volume at 0.7.
        Assert.Equal(0.5 * 0.7, Peak(main, 1), 0.01);
        Assert.Equal(0.5 * 0.7, Peak(monitor, 1), 0.01);

        // The peak read above already used one 0.1 s block, so 0.53 − 0.1 leaves about 0.43 s of
        // audible samples.
        var audible = CountAudibleSamples(main, 10);
        // Draining the monitor as well lets both copies reach their end before the list is checked
        // for empty.
        CountAudibleSamples(monitor, 10);
        Assert.InRange(audible, 0.43 * 48_000, 0.44 * 48_000);
        Assert.Empty(_player.GetPlayingClips());
    }

    [Fact]
    public void Play_TrimsAppliesGainAndLimitsAndRefusesAMissingFile()
    {
        var path = TestSupport.WriteSineWav(Path.Combine(_directory, "long.wav"), 3, 0.5f);
        var mix = _mixer.CreateMainMix(null, _player.MainOutput, new AudioDeviceConfig(), _entertainment);
        var silentMonitor = _mixer.CreateMonitorMix(_player.MonitorOutput, new AudioDeviceConfig { MonitorSoundEffectsEnabled = false }, _entertainment);

        _player.Play(new SoundClip { FilePath = path, StartMs = 1000, EndMs = 1500 }, 30, 0.5f);
        // A gain of 0.5 on a 0.5 sine under the 0.7 master gives 0.175.
        Assert.Equal(0.25 * 0.7, Peak(mix, 1), 0.01);
        // The 1000–1500 ms trim plays 0.5 s, and the peak read took 0.1 s, leaving about 0.4 s.
        Assert.InRange(CountAudibleSamples(mix, 10), 0.39 * 48_000, 0.41 * 48_000);

        // The profile's duration cap wins over a longer file, and the limiter keeps samples in -1..1.
        _player.Play(new SoundClip { FilePath = path }, 1, 10f);
        // Gain 10 would drive the 0.5 sine, times 0.7, to 3.5; the limiter holds it at 1.
        Assert.Equal(1f, Peak(mix, 1));
        // The 1 s cap, less the 0.1 s peak read, leaves about 0.9 s.
        Assert.InRange(CountAudibleSamples(mix, 40), 0.89 * 48_000, 1.01 * 48_000);
        // With monitoring off the monitor copies still play out unheard and let go of the file.
        Assert.Equal(0, CountAudibleSamples(silentMonitor, 40));
        // Opening with FileShare.None succeeds only once every reader has closed the file.
        File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

        Assert.Throws<FileNotFoundException>(() => _player.Play(new SoundClip { FilePath = Path.Combine(_directory, "gone.wav") }, 30, 1f));
    }

    [Fact]
    public void PauseResumeAndStop_HoldAndEndPlayback()
    {
        var path = TestSupport.WriteSineWav(Path.Combine(_directory, "bgm.wav"), 3, 0.5f);
        // The player's output is read directly, without a mixer, so no master volume applies and a
        // 0.5 sine peaks at 0.5.
        var mix = _player.MainOutput;
        var first = new SoundClip { FilePath = path };
        var second = new SoundClip { FilePath = path };
        _player.Play(first, 30, 1f);

        Assert.True(_player.PauseAll());
        // While paused, the output gives silence.
        Assert.Equal(0f, Peak(mix, 2));
        // A clip started while paused joins paused.
        _player.Play(second, 30, 1f);
        Assert.Equal(0f, Peak(mix, 1));
        Assert.True(_player.ResumeAll());
        // Neither clip advanced while paused, so both start on the same sample and their 0.5 sines
        // add up to 1.0.
        Assert.Equal(1.0, Peak(mix, 1), 0.01);

        _player.Stop(first.Id);
        Assert.Equal(second.Id, _player.GetPlayingClips().Single().ClipId);
        Assert.Equal(0.5, Peak(mix, 1), 0.01);
        _player.StopAll();
        Assert.Empty(_player.GetPlayingClips());
        Assert.Equal(0f, Peak(mix, 1));
        // With nothing playing, pause and resume report false.
        Assert.False(_player.PauseAll());
        Assert.False(_player.ResumeAll());

        // The devices read the mixers on their own threads, and Play and Stop must not deadlock
        // with a read that ends another clip.
        var blip = TestSupport.WriteSineWav(Path.Combine(_directory, "blip.wav"), 0.02, 0.5f);
        // A captured local, read and written through Volatile so the reader loop sees the write
        // that ends it.
        var reading = true;
        // Background threads, so a hung thread cannot keep the test process alive.
        new Thread(() =>
        {
            while (Volatile.Read(ref reading))
            {
                Peak(mix, 1);
                Peak(_player.MonitorOutput, 1);
            }
        }) { IsBackground = true }.Start();
        var controls = new Thread(() =>
        {
            for (var i = 0; i < 100; i++)
            {
                var clip = new SoundClip { FilePath = blip };
                _player.Play(clip, 30, 1f);
                // Half the clips are stopped at once and the rest are left to end inside a read.
                if (i % 2 == 0)
                {
                    _player.Stop(clip.Id);
                }
            }
        }) { IsBackground = true };
        controls.Start();
        // A deadlock shows up as the control thread not finishing within 10 seconds.
        Assert.True(controls.Join(TimeSpan.FromSeconds(10)));
        Volatile.Write(ref reading, false);
    }

    [Fact]
    public void SafetyPolicy_AppliesModeRulesThenCooldowns()
    {
        var profiles = ConfigService.GetDefaultProfiles();
        var ranked = new SafetyPolicyService(profiles, "ranked");
        // Ranked refuses a clip marked as not allowed in ranked mode, while a default clip plays.
        Assert.False(ranked.CanPlay(new SoundClip { AllowInRankedMode = false }).Allowed);
        Assert.True(ranked.CanPlay(new SoundClip()).Allowed);

        // An unknown profile id falls back to friendly.
        var friendly = new SafetyPolicyService(profiles, "missing");
        Assert.Equal("friendly", friendly.GetCurrentProfile().Id);
        // Friendly refuses looped clips and BGM, each with its own message.
        Assert.Equal("当前模式禁止循环音效进麦。", friendly.CanPlay(new SoundClip { Loop = true }).Message);
        Assert.Equal("当前模式默认不允许 BGM 进麦。", friendly.CanPlay(new SoundClip { IsBgm = true }).Message);
        friendly.ApplyProfile(profiles[1]);
        Assert.True(friendly.CanPlay(new SoundClip { Loop = true, IsBgm = true }).Allowed);

        var clip = new SoundClip();
        friendly.RecordPlay(clip);
        // After one play, the global cooldown blocks any clip.
        Assert.Equal("全局冷却中，稍等一下再播放。", friendly.CanPlay(new SoundClip()).Message);
        // With no global cooldown and a 60 s per-clip cooldown, only the clip just played stays
        // blocked.
        friendly.ApplyProfile(new PlaybackProfile { GlobalCooldownMs = 0, SameClipCooldownMs = 60_000 });
        Assert.Equal("这个音效正在冷却中。", friendly.CanPlay(clip).Message);
        Assert.True(friendly.CanPlay(new SoundClip()).Allowed);
    }

    private static float Peak(ISampleProvider provider, int blocks)
    {
        var buffer = new float[BlockSamples];
        var peak = 0f;
        for (var i = 0; i < blocks; i++)
        {
            var read = provider.Read(buffer, 0, buffer.Length);
            // DefaultIfEmpty keeps Max from throwing when a read returns no samples.
            peak = Math.Max(peak, buffer.Take(read).Select(Math.Abs).DefaultIfEmpty(0f).Max());
        }

        return peak;
    }

    private static int CountAudibleSamples(ISampleProvider provider, int blocks)
    {
        var buffer = new float[BlockSamples];
        var count = 0;
        for (var i = 0; i < blocks; i++)
        {
            // Only the samples actually read are counted; past a short read the buffer still holds
            // stale values.
            count += buffer.Take(provider.Read(buffer, 0, buffer.Length)).Count(sample => Math.Abs(sample) > 1e-4);
        }

        return count;
    }
}
