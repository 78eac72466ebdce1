/*
 * Generates a finite sine tone in the shared mono 48 kHz float format. It ends by returning fewer
 * samples than requested, and then zero.
 */
using NAudio.Wave;

namespace GameMicSoundboard.App.Core;

public sealed class ToneSampleProvider : ISampleProvider
{
    private readonly int _totalSamples;
    private int _position;

    public ToneSampleProvider(double frequency = 880, double seconds = 0.35, float gain = 0.25f)
    {
        Frequency = frequency;
        Gain = gain;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(AudioSamplePipeline.SampleRate, AudioSamplePipeline.Channels);
        // With the defaults, 48000 × 0.35 gives 16800 samples; any fractional sample is truncated.
        _totalSamples = (int)(WaveFormat.SampleRate * seconds);
    }

    public double Frequency { get; }
    public float Gain { get; }
    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // Once the position reaches the total, this is zero and Read returns 0.
        var samplesToWrite = Math.Min(count, _totalSamples - _position);

        for (var n = 0; n < samplesToWrite; n++)
        {
            // The phase comes from the absolute position, so the waveform continues smoothly
            // across reads.
            var sample = Math.Sin(2 * Math.PI * Frequency * _position / WaveFormat.SampleRate);
            buffer[offset + n] = (float)sample * Gain;
            _position++;
        }

        return samplesToWrite;
    }
}
