/*
 * Plays a main sample provider on one device and an optional monitor provider on another, each
 * through its own shared-mode WASAPI output with 80 ms latency. Start tears down previous outputs
 * first, and the monitor starts only when both its device and provider are given. IsRunning
 * reflects only the main output.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GameMicSoundboard.App.Core;

public sealed class OutputRouter : IDisposable
{
    private WasapiOut? _mainOutput;
    private WasapiOut? _monitorOutput;

    public bool IsRunning => _mainOutput is not null;

    public void Start(MMDevice mainOutputDevice, ISampleProvider mainProvider,
        MMDevice? monitorOutputDevice, ISampleProvider? monitorProvider)
    {
        Stop();

        _mainOutput = CreateOutput(mainOutputDevice, mainProvider);
        _mainOutput.Play();

        if (monitorOutputDevice is not null && monitorProvider is not null)
        {
            _monitorOutput = CreateOutput(monitorOutputDevice, monitorProvider);
            _monitorOutput.Play();
        }
    }

    public void Stop()
    {
        StopAndDispose(_mainOutput);
        StopAndDispose(_monitorOutput);
        _mainOutput = null;
        _monitorOutput = null;
    }

    public void Dispose() => Stop();

    private static WasapiOut CreateOutput(MMDevice device, ISampleProvider provider)
    {
        var output = new WasapiOut(device, AudioClientShareMode.Shared, false, 80);
        output.Init(provider);
        return output;
    }

    private static void StopAndDispose(WasapiOut? output)
    {
        if (output is null) return;
        // Errors from Stop are ignored so that Dispose still runs.
        try { output.Stop(); } catch { }
        output.Dispose();
    }
}
