/*
 * Plays sound clips and a test tone into two NAudio mixers at once, one for the microphone output
 * and one for the monitor output. Each play builds two separate providers and records one
 * PlayingClip and two ActiveClipProvider entries under _gate. A file provider chains the file
 * reader, an optional trim, AudioSamplePipeline.ToMono48Khz and a gain stage. When a provider
 * ends, its callback runs RemovePlayback to drop the finished entries. Stop, StopAll, PauseAll and
 * ResumeAll act on the same lists, and mixer inputs are only added or removed outside the lock.
 */
using System.Linq;
using GameMicSoundboard.App.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GameMicSoundboard.App.Core;

public sealed class SoundClipPlayer : IDisposable
{
    /// <summary>
    /// Guards _playingClips, _activeProviders and _isPaused; no mixer method is called while it is
    /// held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// ReadFully makes the mixer fill each read with silence when it has no inputs, so the output
    /// stream does not end while nothing plays.
    /// </summary>
    private readonly MixingSampleProvider _mainMixer = new(AudioSamplePipeline.MixerWaveFormat) { ReadFully = true };
    private readonly MixingSampleProvider _monitorMixer = new(AudioSamplePipeline.MixerWaveFormat) { ReadFully = true };
    /// <summary>
    /// Gets one entry per play; _activeProviders gets two per play, one for each mixer.
    /// </summary>
    private readonly List<PlayingClip> _playingClips = new();
    private readonly List<ActiveClipProvider> _activeProviders = new();
    /// <summary>
    /// Makes clips started while paused start paused, and is reset to false whenever _playingClips
    /// empties.
    /// </summary>
    private bool _isPaused;

    /// <summary>Signal towards the shared virtual-microphone output.</summary>
    public ISampleProvider MainOutput => _mainMixer;

    /// <summary>Duplicate signal towards the monitor/headphone output.</summary>
    public ISampleProvider MonitorOutput => _monitorMixer;

    public bool IsPaused
    {
        get
        {
            lock (_gate)
            {
                return _isPaused;
            }
        }
    }

    /// <summary>
    /// Builds two providers, each opening its own reader, because each mixer reads on its own and
    /// one shared reader would split its samples between them.
    /// </summary>
    public void Play(SoundClip clip, int maxDurationSec, float playbackGain)
    {
        if (!File.Exists(clip.FilePath))
        {
            throw new FileNotFoundException("文件不存在或已被移动。请重新选择音频文件。", clip.FilePath);
        }

        // Both copies carry this playback id, so whichever ends first removes the PlayingClip
        // entry.
        var playback = new PlayingClip { ClipId = clip.Id, Name = clip.Name };
        var currentMicProvider = CreateFileProvider(clip, maxDurationSec, playback.PlaybackId, playbackGain);
        var currentMonitorProvider = CreateFileProvider(clip, maxDurationSec, playback.PlaybackId, playbackGain);

        lock (_gate)
        {
            // A clip started during a pause is paused before it reaches a mixer, so a later
            // ResumeAll starts it along with the others.
            if (_isPaused)
            {
                currentMicProvider.Pause();
                currentMonitorProvider.Pause();
            }

            _playingClips.Add(playback);
            _activeProviders.Add(new ActiveClipProvider(clip.Id, currentMicProvider, _mainMixer));
            _activeProviders.Add(new ActiveClipProvider(clip.Id, currentMonitorProvider, _monitorMixer));
        }

        // The mixers are called outside the gate: a mixer reads its inputs under its own lock, and
        // a clip that ends there takes the gate in RemovePlayback, so waiting for a mixer while
        // holding the gate would deadlock.
        _mainMixer.AddMixerInput(currentMicProvider);
        _monitorMixer.AddMixerInput(currentMonitorProvider);
    }

    /// <summary>
    /// Only the mic copy has the RemovePlayback callback, so the PlayingClip entry leaves when that
    /// copy ends. NoopDisposable is passed because there is no file reader to close.
    /// </summary>
    public void PlayTestTone()
    {
        // Every test tone shares this id, so Stop("test-tone") stops all running test tones
        // together.
        var playback = new PlayingClip { ClipId = "test-tone", Name = "测试音效" };
        var currentMicProvider = new AutoDisposeSampleProvider(
            new ToneSampleProvider(880, 0.35, 0.25f),
            new NoopDisposable(),
            () => RemovePlayback(playback.PlaybackId));
        var currentMonitorProvider = new AutoDisposeSampleProvider(
            new ToneSampleProvider(660, 0.35, 0.25f),
            new NoopDisposable(),
            null);

        lock (_gate)
        {
            if (_isPaused)
            {
                currentMicProvider.Pause();
                currentMonitorProvider.Pause();
            }

            _playingClips.Add(playback);
            _activeProviders.Add(new ActiveClipProvider(playback.ClipId, currentMicProvider, _mainMixer));
            _activeProviders.Add(new ActiveClipProvider(playback.ClipId, currentMonitorProvider, _monitorMixer));
        }

        _mainMixer.AddMixerInput(currentMicProvider);
        _monitorMixer.AddMixerInput(currentMonitorProvider);
    }

    /// <summary>
    /// Stops every running copy with this clip id, not only the latest one. Each provider is
    /// removed from its mixer before DisposeNow, so the mixer never reads a disposed provider.
    /// </summary>
    public void Stop(string clipId)
    {
        ActiveClipProvider[] stopped;
        lock (_gate)
        {
            _playingClips.RemoveAll(p => p.ClipId == clipId);
            stopped = _activeProviders.Where(p => p.ClipId == clipId).ToArray();
            _activeProviders.RemoveAll(p => p.ClipId == clipId);

            // Clearing the flag once nothing plays lets the next clip start unpaused.
            if (_playingClips.Count == 0)
            {
                _isPaused = false;
            }
        }

        // Outside the gate, as in Play.
        foreach (var activeProvider in stopped)
        {
            activeProvider.Mixer.RemoveMixerInput(activeProvider.Provider);
            activeProvider.Provider.DisposeNow();
        }
    }

    /// <summary>
    /// Returns false and leaves the player unpaused when nothing is playing. Otherwise it pauses
    /// every provider on both mixers and returns true.
    /// </summary>
    public bool PauseAll()
    {
        lock (_gate)
        {
            if (_playingClips.Count == 0)
            {
                _isPaused = false;
                return false;
            }

            _isPaused = true;
            foreach (var activeProvider in _activeProviders)
            {
                activeProvider.Provider.Pause();
            }

            return true;
        }
    }

    public bool ResumeAll()
    {
        lock (_gate)
        {
            // Returns false when not paused, so a repeated resume does nothing.
            if (!_isPaused)
            {
                return false;
            }

            _isPaused = false;
            foreach (var activeProvider in _activeProviders)
            {
                activeProvider.Provider.Resume();
            }

            return true;
        }
    }

    public void StopAll()
    {
        ActiveClipProvider[] stopped;
        lock (_gate)
        {
            stopped = _activeProviders.ToArray();
            _activeProviders.Clear();
            _playingClips.Clear();
            _isPaused = false;
        }

        // Outside the gate, as in Play. Mixer inputs are removed before disposal so the mixer does
        // not read from a disposed provider.
        _mainMixer.RemoveAllMixerInputs();
        _monitorMixer.RemoveAllMixerInputs();
        foreach (var activeProvider in stopped)
        {
            activeProvider.Provider.DisposeNow();
        }
    }

    public IReadOnlyList<PlayingClip> GetPlayingClips()
    {
        lock (_gate)
        {
            // Returns a new list sorted newest first, so callers can walk it without holding the
            // lock.
            return _playingClips.OrderByDescending(p => p.StartedAt).ToList();
        }
    }

    private AutoDisposeSampleProvider CreateFileProvider(SoundClip clip, int maxDurationSec, string playbackId, float playbackGain)
    {
        var reader = new AudioFileReader(clip.FilePath);
        ISampleProvider source = reader;
        var take = ResolveTakeDuration(clip, maxDurationSec);

        // A negative StartMs is clamped to zero before it is used as the skip.
        if (clip.StartMs > 0 || take.HasValue)
        {
            // Play only the selected trim segment without altering the original file.
            var offset = new OffsetSampleProvider(source)
            {
                SkipOver = TimeSpan.FromMilliseconds(Math.Max(0, clip.StartMs))
            };
            if (take.HasValue)
            {
                offset.Take = take.Value;
            }

            source = offset;
        }

        source = AudioSamplePipeline.ToMono48Khz(source);

        var gainProvider = new VolumeSampleProvider(source)
        {
            Volume = SanitizePlaybackGain(playbackGain)
        };

        // The reader is what gets disposed, and the callback removes this playback's entry when
        // the provider ends.
        return new AutoDisposeSampleProvider(gainProvider, reader, () => RemovePlayback(playbackId));
    }

    /// <summary>
    /// NaN, infinite and negative gains fall back to 1; any other value is capped at 1000. For
    /// example, 2.5 stays 2.5 and 5000 becomes 1000.
    /// </summary>
    private static float SanitizePlaybackGain(float gain)
    {
        if (float.IsNaN(gain) || float.IsInfinity(gain) || gain < 0)
        {
            return 1;
        }

        return Math.Min(gain, 1000f);
    }

    /// <summary>
    /// The default take is the smaller of clip.MaxDurationSec and maxDurationSec, at least 1
    /// second. A positive trim span EndMs - StartMs replaces it only when it is shorter. Example:
    /// caps 30 and 10 give 10 s. StartMs 2000 and EndMs 5000 give 3 s, which wins. EndMs 1000 gives
    /// a span below zero, clamped to zero, so the take falls back to 10 s.
    /// </summary>
    private static TimeSpan? ResolveTakeDuration(SoundClip clip, int maxDurationSec)
    {
        var defaultTake = TimeSpan.FromSeconds(Math.Max(1, Math.Min(clip.MaxDurationSec, maxDurationSec)));
        if (!clip.EndMs.HasValue)
        {
            return defaultTake;
        }

        var trimmedTake = TimeSpan.FromMilliseconds(Math.Max(0, clip.EndMs.Value - clip.StartMs));
        if (trimmedTake == TimeSpan.Zero)
        {
            return defaultTake;
        }

        return trimmedTake < defaultTake ? trimmedTake : defaultTake;
    }

    /// <summary>
    /// Runs from a provider's end callback, which can happen inside a mixer read, so it only
    /// touches the lists under the gate and never calls a mixer.
    /// </summary>
    private void RemovePlayback(string playbackId)
    {
        lock (_gate)
        {
            _playingClips.RemoveAll(p => p.PlaybackId == playbackId);
            // Copies that have ended leave the list too, so it does not keep every finished one.
            _activeProviders.RemoveAll(p => p.Provider.IsDisposed);
            if (_playingClips.Count == 0)
            {
                _isPaused = false;
            }
        }
    }

    /// <summary>
    /// StopAll on empty lists does nothing, so disposing after StopAll is harmless.
    /// </summary>
    public void Dispose()
    {
        StopAll();
    }

    private sealed class NoopDisposable : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Remembers which mixer a provider was added to, so Stop removes it from the right one.
    /// </summary>
    private sealed record ActiveClipProvider(string ClipId, AutoDisposeSampleProvider Provider, MixingSampleProvider Mixer);
}
