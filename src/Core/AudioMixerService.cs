/*
 * Builds the two output streams in the shared mono float format. The main mix holds the optional
 * microphone plus sound effects, and the monitor mix holds the effects alone. Each input gets a
 * volume clamped to 0..1. The sum then gets a master volume capped by the profile limit, and an
 * optional hard clip.
 */
using GameMicSoundboard.App.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GameMicSoundboard.App.Core;

public sealed class AudioMixerService
{
    public ISampleProvider CreateMainMix(ISampleProvider? micProvider, ISampleProvider soundEffectsProvider, AudioDeviceConfig config, PlaybackProfile profile)
    {
        // ReadFully makes each Read return the full count, padded with silence, so the output
        // never ends when the inputs run out. Inputs must already be in MixerWaveFormat.
        var mix = new MixingSampleProvider(AudioSamplePipeline.MixerWaveFormat) { ReadFully = true };

        // With no microphone, the main mix carries sound effects only.
        if (micProvider != null)
        {
            mix.AddMixerInput(new VolumeSampleProvider(micProvider)
            {
                Volume = Math.Clamp(config.MicVolume, 0f, 1f)
            });
        }

        mix.AddMixerInput(new VolumeSampleProvider(soundEffectsProvider)
        {
            Volume = Math.Clamp(config.SoundEffectVolume, 0f, 1f)
        });

        // Example: master 0.9 with a profile limit of 0.6 gives 0.6. The result is still clamped,
        // so a limit above 1 cannot raise the volume past 1.
        var masterVolume = Math.Min(config.MasterVolume, profile.MasterVolumeLimit);
        ISampleProvider output = new VolumeSampleProvider(mix) { Volume = Math.Clamp(masterVolume, 0f, 1f) };

        if (profile.LimiterEnabled)
        {
            // The limiter clips the scaled sum to the range -1..1.
            output = new ClampSampleProvider(output);
        }

        return output;
    }

    public ISampleProvider CreateMonitorMix(ISampleProvider soundEffectsProvider, AudioDeviceConfig config, PlaybackProfile profile)
    {
        var mix = new MixingSampleProvider(AudioSamplePipeline.MixerWaveFormat) { ReadFully = true };

        // When monitoring is off the mix still runs and yields silence. The effects are then read
        // at zero volume, so each clip's monitor copy still ends and closes its file.
        mix.AddMixerInput(new VolumeSampleProvider(soundEffectsProvider)
        {
            Volume = config.MonitorSoundEffectsEnabled ? Math.Clamp(config.SoundEffectVolume, 0f, 1f) : 0f
        });

        // Same master calculation as the main mix, so both outputs stay level-matched.
        var masterVolume = Math.Min(config.MasterVolume, profile.MasterVolumeLimit);
        ISampleProvider output = new VolumeSampleProvider(mix) { Volume = Math.Clamp(masterVolume, 0f, 1f) };

        if (profile.LimiterEnabled)
        {
            output = new ClampSampleProvider(output);
        }

        return output;
    }
}
