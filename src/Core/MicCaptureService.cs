/*
 * Captures a microphone through WASAPI, buffers the raw bytes and exposes them as a mono 48 kHz
 * sample provider for a consumer to pull, while reporting a peak level for each packet. Start
 * replaces any running capture, and Stop detaches the handlers, releases the device and reports a
 * level of 0. Incoming data goes into a 500 ms buffer that drops overflow, so if the provider
 * isn't read, audio is lost rather than memory growing.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GameMicSoundboard.App.Core;

public sealed class MicCaptureService : IDisposable
{
    private WasapiCapture? _capture;
    private BufferedWaveProvider? _buffer;

    public event EventHandler<float>? LevelChanged;
    public ISampleProvider? CaptureSampleProvider { get; private set; }
    public bool IsRunning { get; private set; }

    public void Start(MMDevice device)
    {
        Stop();

        // Capture without event sync, using a 30 ms device buffer.
        _capture = new WasapiCapture(device, false, 30);
        _buffer = new BufferedWaveProvider(_capture.WaveFormat)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromMilliseconds(500)
        };

        CaptureSampleProvider = AudioSamplePipeline.ToMono48Khz(_buffer.ToSampleProvider());
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;
        _capture.StartRecording();
        IsRunning = true;
    }

    public void Stop()
    {
        if (_capture is null)
        {
            IsRunning = false;
            CaptureSampleProvider = null;
            return;
        }

        // Handlers are removed before StopRecording, so OnRecordingStopped doesn't run here, and
        // Stop reports the zero level itself.
        _capture.DataAvailable -= OnDataAvailable;
        _capture.RecordingStopped -= OnRecordingStopped;

        try { _capture.StopRecording(); } catch { }
        _capture.Dispose();
        _capture = null;
        _buffer = null;
        CaptureSampleProvider = null;
        IsRunning = false;
        LevelChanged?.Invoke(this, 0);
    }

    public void Dispose() => Stop();

    /// <summary>
    /// The peak is measured on the raw device packet, across all interleaved channels, before any
    /// conversion.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        _buffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
        if (_capture is not null)
        {
            LevelChanged?.Invoke(this, CalculatePeak(e.Buffer, e.BytesRecorded, _capture.WaveFormat));
        }
    }

    /// <summary>
    /// Covers capture ending without Stop; IsRunning goes false, but the capture object is kept
    /// until Stop.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        IsRunning = false;
        LevelChanged?.Invoke(this, 0);
    }

    /// <summary>
    /// Handles only 32-bit float and 16-bit PCM, and any other format reports 0. Example: a 16-bit
    /// sample of −32768 gives 1.0.
    /// </summary>
    private static float CalculatePeak(byte[] buffer, int bytesRecorded, WaveFormat waveFormat)
    {
        if (bytesRecorded <= 0) return 0;

        var peak = 0f;
        if (waveFormat.Encoding == WaveFormatEncoding.IeeeFloat && waveFormat.BitsPerSample == 32)
        {
            for (var i = 0; i + 3 < bytesRecorded; i += 4)
            {
                var sample = Math.Abs(BitConverter.ToSingle(buffer, i));
                peak = Math.Max(peak, sample);
            }
            return Math.Clamp(peak, 0f, 1f);
        }

        if (waveFormat.BitsPerSample == 16)
        {
            for (var i = 0; i + 1 < bytesRecorded; i += 2)
            {
                var pcm = BitConverter.ToInt16(buffer, i);
                var sample = Math.Abs(pcm / 32768f);
                peak = Math.Max(peak, sample);
            }
            return Math.Clamp(peak, 0f, 1f);
        }

        return 0f;
    }
}
