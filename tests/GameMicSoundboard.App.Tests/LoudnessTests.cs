/*
 * Checks LoudnessAnalysisService on generated sine WAVs. It measures integrated loudness and peak,
 * then turns them into a playback gain for each normalization mode. It also caps that gain by peak
 * protection and records failures so they are not retried. The last test runs the same analysis
 * through LoudnessAnalysisQueue and waits on its AnalysisCompleted event. Gains are linear
 * factors, 10^(dB/20), so each expected value is the Standard gain shifted by a dB offset.
 */
using GameMicSoundboard.App.Core;
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Tests;

public sealed class LoudnessTests
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own service and temp
    /// folder.
    /// </summary>
    private readonly LoudnessAnalysisService _service = new();
    private readonly string _directory = TestSupport.NewTempDirectory();

    [Fact]
    public void LoudnessJob_AnalyzesAWavAndGivesTheGainOfEachMode()
    {
        // A 0.1 sine is about -23 LUFS with a -20 dBFS peak, so peak protection does not bind.
        var clip = new SoundClip { FilePath = TestSupport.WriteSineWav(Path.Combine(_directory, "quiet.wav"), 2, 0.1f) };
        var standard = new AudioNormalizationConfig();
        clip.LoudnessAnalysis = _service.Analyze(clip, standard);

        Assert.Equal(LoudnessAnalysisStatus.Success, clip.LoudnessAnalysis.Status);
        Assert.InRange(clip.LoudnessAnalysis.IntegratedLufs, -24.5, -21.5);
        Assert.Equal(-20, clip.LoudnessAnalysis.PeakDbfs, 1);
        // Once analysed for the current config, the clip needs no further analysis.
        Assert.False(_service.NeedsAnalysis(clip, standard));
        var standardGain = _service.GetAutoNormalizeGain(clip, standard);
        // Standard aims at -16 LUFS: from about -23 LUFS that is +7 dB, a factor of 10^(7/20),
        // roughly 2.24.
        Assert.Equal(Math.Pow(10, (-16 - clip.LoudnessAnalysis.IntegratedLufs) / 20), standardGain, 3);

        Assert.Equal(1f, _service.GetAutoNormalizeGain(clip, new AudioNormalizationConfig { Mode = AudioNormalizationModes.Off }));
        // VeryLoud is expected to sit 4 dB above Standard, a factor of about 1.58.
        Assert.Equal(standardGain * Math.Pow(10, 4 / 20.0), _service.GetAutoNormalizeGain(clip, new AudioNormalizationConfig { Mode = AudioNormalizationModes.VeryLoud }), 3);
        // A trim of -20·log10(2), about -6.02 dB, halves the linear gain.
        Assert.Equal(standardGain / 2, _service.GetAutoNormalizeGain(clip, new AudioNormalizationConfig { AutoNormalizeTrimDb = -20 * Math.Log10(2) }), 3);
        // Custom is clamped to -24..-10, the range LoudnessAnalysisQueue snapshots with.
        var custom = new AudioNormalizationConfig { Mode = AudioNormalizationModes.Custom, CustomTargetLufs = -40 };
        // -40 is clamped to -24, 8 dB below Standard's -16, so the gain drops by 10^(-8/20), about
        // 0.40.
        Assert.Equal(standardGain * Math.Pow(10, -8 / 20.0), _service.GetAutoNormalizeGain(clip, custom), 3);
        // After the custom call, the stored analysis reports the clamped -24 as its target.
        Assert.Equal(-24, clip.LoudnessAnalysis.TargetLufs);
    }

    [Fact]
    public void PeakProtection_CapsTheGainSoThePeakStaysBelowMinusOneDbfs()
    {
        // A 0.05 sine with one 0.9 sample is quiet overall but peaks near -0.9 dBFS, so peak
        // protection limits the gain.
        var clip = new SoundClip { FilePath = TestSupport.WriteSineWav(Path.Combine(_directory, "spike.wav"), 2, 0.05f, spike: 0.9f) };
        var protectedResult = _service.Analyze(clip, new AudioNormalizationConfig());
        var unprotected = _service.Analyze(clip, new AudioNormalizationConfig { PeakProtectionEnabled = false });

        // With protection, the gain in dB is whatever lifts the peak to exactly -1 dBFS.
        Assert.Equal(-1 - protectedResult.PeakDbfs, protectedResult.NormalizeGainDb, 3);
        Assert.Equal(-16 - unprotected.IntegratedLufs, unprotected.NormalizeGainDb, 3);
        // Without protection, the gain follows loudness alone and comes to over 10 dB for this
        // quiet sine.
        Assert.True(unprotected.NormalizeGainDb > 10);
    }

    [Fact]
    public void SilentOrMissingFiles_FailWithoutRetryAndPlayAtTheTrimGain()
    {
        var clip = new SoundClip { FilePath = TestSupport.WriteSineWav(Path.Combine(_directory, "silent.wav"), 1, 0f) };
        var config = new AudioNormalizationConfig { AutoNormalizeTrimDb = -6 };
        // A clip that was never analysed needs analysis.
        Assert.True(_service.NeedsAnalysis(clip, config));
        clip.LoudnessAnalysis = _service.Analyze(clip, config);

        // An all-silent file has no measurable loudness, so the analysis fails with a message.
        Assert.Equal(LoudnessAnalysisStatus.Failed, clip.LoudnessAnalysis.Status);
        Assert.False(string.IsNullOrEmpty(clip.LoudnessAnalysis.ErrorMessage));
        // A failed result is not retried, even after the mode changes to Loud.
        Assert.False(_service.NeedsAnalysis(clip, new AudioNormalizationConfig { Mode = AudioNormalizationModes.Loud }));
        // A failed clip plays at the trim alone: -6 dB is a factor of about 0.50.
        Assert.Equal(Math.Pow(10, -6 / 20.0), _service.GetAutoNormalizeGain(clip, config), 3);
        Assert.Equal("分析失败，已使用默认音量", _service.GetAnalysisStatusText(clip, config, false));

        // A file that does not exist is not marked for analysis either.
        Assert.False(_service.NeedsAnalysis(new SoundClip { FilePath = Path.Combine(_directory, "gone.wav") }, config));
    }

    [Fact]
    public async Task QueueJob_CompletesAnAnalysisOnTheWorker()
    {
        using var queue = new LoudnessAnalysisQueue(_service);
        var completed = new TaskCompletionSource<LoudnessAnalysisCompletedEventArgs>();
        // TrySetResult keeps only the first completion.
        queue.AnalysisCompleted += (_, e) => completed.TrySetResult(e);
        var clip = new SoundClip { FilePath = TestSupport.WriteSineWav(Path.Combine(_directory, "queued.wav"), 1, 0.2f) };
        var config = new AudioNormalizationConfig { Mode = AudioNormalizationModes.Custom, CustomTargetLufs = -30 };

        queue.Enqueue(clip, config);
        // WaitAsync bounds the wait, so a stalled worker fails the test instead of hanging it.
        var result = await completed.Task.WaitAsync(TimeSpan.FromSeconds(20));

        // The event hands back the same clip object that was queued.
        Assert.Same(clip, result.Clip);
        Assert.Equal(LoudnessAnalysisStatus.Success, result.Analysis.Status);
        // The program keeps the result on the clip; with ConfigService's -30 custom target it is
        // then current, so the clip is not queued again.
        clip.LoudnessAnalysis = result.Analysis;
        // After completion the queue no longer tracks the clip.
        Assert.False(queue.IsQueuedOrRunning(clip));
        Assert.False(_service.NeedsAnalysis(clip, config));
    }
}
