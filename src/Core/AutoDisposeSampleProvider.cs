/*
 * Wraps a clip's samples and owns a disposable, disposing it the first time the clip reads short
 * or DisposeNow is called. It then runs the optional end callback. While paused, Read outputs
 * silence without advancing the source. Once disposed, Read returns zero.
 */
using NAudio.Wave;

namespace GameMicSoundboard.App.Core;

public sealed class AutoDisposeSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly IDisposable _disposable;
    private readonly Action? _onEnded;
    private bool _disposed;
    private volatile bool _paused;

    public AutoDisposeSampleProvider(ISampleProvider source, IDisposable disposable, Action? onEnded = null)
    {
        _source = source;
        _disposable = disposable;
        _onEnded = onEnded;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;
    public bool IsPaused => _paused;
    public bool IsDisposed => _disposed;

    public int Read(float[] buffer, int offset, int count)
    {
        if (_disposed)
        {
            return 0;
        }

        if (_paused)
        {
            // Returning the full count keeps the mixer from treating a paused clip as finished.
            Array.Clear(buffer, offset, count);
            return count;
        }

        var read = _source.Read(buffer, offset, count);
        // The first short read marks the end and triggers disposal: MixingSampleProvider drops an
        // input after a short read, so a zero-length read would never come.
        if (read < count)
        {
            DisposeOnce();
        }

        return read;
    }

    public void DisposeNow() => DisposeOnce();

    public void Pause()
    {
        // A clip that has already ended cannot re-enter the paused state.
        if (!_disposed)
        {
            _paused = true;
        }
    }

    public void Resume()
    {
        _paused = false;
    }

    private void DisposeOnce()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before Dispose and the callback run, so a nested DisposeOnce call
        // returns early.
        _disposed = true;
        // Cleared so that IsPaused reads false after the clip ends.
        _paused = false;
        _disposable.Dispose();
        _onEnded?.Invoke();
    }
}
