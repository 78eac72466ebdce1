/*
 * Defines the shared 48 kHz mono IEEE-float format. It converts any sample provider into that
 * format by chaining a channel downmix and a resampler, and adds each stage only when the source
 * differs. The two providers below are the building blocks: one hard-clips samples into -1..1, the
 * other averages interleaved channels into one.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GameMicSoundboard.App.Core;

public static class AudioSamplePipeline
{
    public const int SampleRate = 48_000;
    public const int Channels = 1;
    /// <summary>
    /// The single format used by the mixers and the tone generator.
    /// </summary>
    public static readonly WaveFormat MixerWaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);

    public static ISampleProvider ToMono48Khz(ISampleProvider source)
    {
        ISampleProvider working = source;

        // Downmixing first means the resampler processes one channel instead of every channel.
        if (working.WaveFormat.Channels != 1)
        {
            working = new MonoDownmixSampleProvider(working);
        }

        if (working.WaveFormat.SampleRate != SampleRate)
        {
            // Example: a 44.1 kHz stereo source becomes downmix, then resample. A 48 kHz mono
            // source is returned unchanged.
            working = new WdlResamplingSampleProvider(working, SampleRate);
        }

        return working;
    }
}

public sealed class ClampSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    public ClampSampleProvider(ISampleProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);

        // Only the samples actually returned, starting at offset, are clipped.
        for (var i = offset; i < offset + read; i++)
        {
            if (buffer[i] > 1f) buffer[i] = 1f;
            if (buffer[i] < -1f) buffer[i] = -1f;
        }

        return read;
    }
}

public sealed class MonoDownmixSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    /// <summary>
    /// Scratch space for interleaved source samples, reused across reads and refilled in passes of
    /// up to 4096 floats.
    /// </summary>
    private readonly float[] _sourceBuffer = new float[4096];

    public MonoDownmixSampleProvider(ISampleProvider source)
    {
        if (source.WaveFormat.Channels < 1)
            throw new ArgumentException("Source must have at least one channel.", nameof(source));

        _source = source;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        var channels = _source.WaveFormat.Channels;
        // The count is in mono frames, so the source must supply count × channels samples.
        var samplesNeeded = count * channels;
        var totalRead = 0;
        var destIndex = 0;

        while (totalRead < samplesNeeded && destIndex < count)
        {
            var toRead = Math.Min(_sourceBuffer.Length, samplesNeeded - totalRead);
            // Rounds down to whole frames so a frame never straddles two passes. For example, with
            // 3 channels 4096 becomes 4095.
            toRead -= toRead % channels;
            if (toRead <= 0) break;

            var read = _source.Read(_sourceBuffer, 0, toRead);
            // At the end of the source, the frames produced so far are returned, which may be
            // fewer than count.
            if (read == 0) break;
            totalRead += read;

            // Each frame becomes the mean of its channels; for example, stereo 0.2 and 0.6 give
            // 0.4. A trailing partial frame is dropped.
            for (var i = 0; i + channels <= read && destIndex < count; i += channels, destIndex++)
            {
                var sum = 0f;
                for (var ch = 0; ch < channels; ch++)
                    sum += _sourceBuffer[i + ch];
                buffer[offset + destIndex] = sum / channels;
            }
        }

        return destIndex;
    }
}
