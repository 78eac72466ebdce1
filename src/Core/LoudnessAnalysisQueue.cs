/*
 * Runs loudness analysis for sound clips on a single background worker started in the constructor.
 * Enqueue skips clips the service says need no analysis or that are already queued or running,
 * with ids compared case-insensitively. It snapshots the config and releases a semaphore. Each
 * wake-up drains the whole queue, moving each id from the queued set to the running set under one
 * lock. Analysis exceptions become a Failed result, and AnalysisCompleted is raised on the worker
 * thread for each dequeued request. Dispose cancels the worker and waits up to two seconds before
 * disposing its resources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Core;

public sealed class LoudnessAnalysisQueue : IDisposable
{
    private readonly LoudnessAnalysisService _service;
    private readonly ConcurrentQueue<AnalysisRequest> _queue = new();
    /// <summary>
    /// Both sets are guarded by _gate; together they keep at most one pending or running request
    /// per clip id.
    /// </summary>
    private readonly HashSet<string> _queuedClipIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _runningClipIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    /// <summary>
    /// Its count can exceed the queue length because the worker drains everything per wake-up;
    /// extra wake-ups find an empty queue and wait again.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _worker;

    public LoudnessAnalysisQueue(LoudnessAnalysisService service)
    {
        _service = service;
        _worker = Task.Run(ProcessLoopAsync);
    }

    public event EventHandler<LoudnessAnalysisCompletedEventArgs>? AnalysisCompleted;

    public void Enqueue(SoundClip clip, AudioNormalizationConfig config)
    {
        if (!_service.NeedsAnalysis(clip, config))
        {
            return;
        }

        // Check and add happen under one lock so two concurrent callers for the same id cannot
        // both enqueue.
        lock (_gate)
        {
            if (_queuedClipIds.Contains(clip.Id) || _runningClipIds.Contains(clip.Id))
            {
                return;
            }

            _queuedClipIds.Add(clip.Id);
        }

        // The id is already in the queued set, so IsQueuedOrRunning reports true slightly before
        // the request is visible to the worker.
        _queue.Enqueue(new AnalysisRequest(clip, SnapshotConfig(config)));
        _signal.Release();
    }

    public bool IsQueuedOrRunning(SoundClip? clip)
    {
        if (clip is null)
        {
            return false;
        }

        lock (_gate)
        {
            return _queuedClipIds.Contains(clip.Id) || _runningClipIds.Contains(clip.Id);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Wakes a waiting worker; cancelling the token also ends WaitAsync, which the loop turns
        // into a break.
        _signal.Release();
        try
        {
            // The wait is bounded to two seconds and its result ignored, so disposal continues
            // even if an analysis is still running.
            _worker.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        _cts.Dispose();
        _signal.Dispose();
    }

    private async Task ProcessLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                await _signal.WaitAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            while (_queue.TryDequeue(out var request))
            {
                // Moving the id under one lock means it is never absent from both sets between
                // queued and running.
                lock (_gate)
                {
                    _queuedClipIds.Remove(request.Clip.Id);
                    _runningClipIds.Add(request.Clip.Id);
                }

                LoudnessAnalysisCache analysis;
                try
                {
                    analysis = _service.Analyze(request.Clip, request.Config);
                }
                catch (Exception ex)
                {
                    // Failed results carry zero gain and the target from the snapshot config, so
                    // consumers get a complete record.
                    analysis = new LoudnessAnalysisCache
                    {
                        Status = LoudnessAnalysisStatus.Failed,
                        NormalizeGainDb = 0,
                        TargetLufs = AudioNormalizationModes.GetTargetLufs(request.Config),
                        PeakProtectionEnabled = request.Config.PeakProtectionEnabled,
                        ErrorMessage = ex.Message,
                        AnalyzedAtUtc = DateTime.UtcNow
                    };
                }
                finally
                {
                    // The id is removed before the event fires, so a handler can enqueue the same
                    // clip again.
                    lock (_gate)
                    {
                        _runningClipIds.Remove(request.Clip.Id);
                    }
                }

                // Handlers run on the worker thread, not the caller's.
                AnalysisCompleted?.Invoke(this, new LoudnessAnalysisCompletedEventArgs(request.Clip, analysis));
            }
        }
    }

    private static AudioNormalizationConfig SnapshotConfig(AudioNormalizationConfig config)
    {
        // Copies the fields so later edits to the caller's config do not change a queued request;
        // the custom target is clamped, e.g. -30 becomes -24 and -5 becomes -10.
        return new AudioNormalizationConfig
        {
            Mode = config.Mode,
            CustomTargetLufs = Math.Clamp(config.CustomTargetLufs, -24d, -10d),
            PeakProtectionEnabled = config.PeakProtectionEnabled
        };
    }

    private sealed record AnalysisRequest(SoundClip Clip, AudioNormalizationConfig Config);
}

public sealed class LoudnessAnalysisCompletedEventArgs : EventArgs
{
    public LoudnessAnalysisCompletedEventArgs(SoundClip clip, LoudnessAnalysisCache analysis)
    {
        Clip = clip;
        Analysis = analysis;
    }

    public SoundClip Clip { get; }
    public LoudnessAnalysisCache Analysis { get; }
}
