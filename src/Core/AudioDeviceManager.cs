/*
 * Lists the active capture and render endpoints through one NAudio enumerator owned by the
 * instance. Each endpoint is flagged as virtual-cable-like when its friendly name contains any of
 * a fixed set of fragments. Lists put flagged devices first and then sort by name. Single-device
 * lookups take an endpoint ID or fall back to the default multimedia endpoint, and return null
 * rather than throw on any failure.
 */
using GameMicSoundboard.App.Models;
using NAudio.CoreAudioApi;

namespace GameMicSoundboard.App.Core;

public sealed class AudioDeviceManager : IDisposable
{
    /// <summary>
    /// Fragments are matched as case-insensitive substrings, and one match anywhere in the name is
    /// enough to flag a device.
    /// </summary>
    private static readonly string[] VirtualCableMarkers =
    [
        "CABLE Input",
        "CABLE Output",
        "VoiceMeeter",
        "VB-Audio",
        "Virtual Audio Cable"
    ];

    private readonly MMDeviceEnumerator _enumerator = new();

    public IReadOnlyList<AudioInputDevice> GetInputDevices()
    {
        // OrderByDescending on a bool puts true before false, so flagged devices come first.
        // Within each group, names are ordered ignoring case under the current culture.
        return _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(device => new AudioInputDevice
            {
                Id = device.ID,
                Name = device.FriendlyName,
                IsVirtualCableLike = IsVirtualCableLike(device.FriendlyName)
            })
            .OrderByDescending(device => device.IsVirtualCableLike)
            .ThenBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<AudioOutputDevice> GetOutputDevices()
    {
        return _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Select(device => new AudioOutputDevice
            {
                Id = device.ID,
                Name = device.FriendlyName,
                IsVirtualCableLike = IsVirtualCableLike(device.FriendlyName)
            })
            .OrderByDescending(device => device.IsVirtualCableLike)
            .ThenBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public MMDevice? GetInputDevice(string? deviceId) => GetDevice(DataFlow.Capture, deviceId);

    public MMDevice? GetOutputDevice(string? deviceId) => GetDevice(DataFlow.Render, deviceId);

    public AudioOutputDevice? GetDefaultOutputDevice()
    {
        try
        {
            // Any exception here, such as having no default render endpoint, makes the method
            // return null.
            var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return new AudioOutputDevice
            {
                Id = device.ID,
                Name = device.FriendlyName,
                IsVirtualCableLike = IsVirtualCableLike(device.FriendlyName)
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Both directions are enumerated afresh on every call, so the answer follows devices as they
    /// are plugged in or removed.
    /// </summary>
    public bool HasAnyVirtualCableLikeDevice()
        => GetInputDevices().Any(d => d.IsVirtualCableLike) || GetOutputDevices().Any(d => d.IsVirtualCableLike);

    public void Dispose() => _enumerator.Dispose();

    private MMDevice? GetDevice(DataFlow flow, string? deviceId)
    {
        try
        {
            // A non-blank ID is looked up directly, and the flow argument is then not consulted. A
            // null, empty or whitespace ID falls back to the default endpoint for the flow.
            if (!string.IsNullOrWhiteSpace(deviceId))
                return _enumerator.GetDevice(deviceId);

            return _enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
        }
        catch
        {
            // Any failure, such as an unknown ID, yields null.
            return null;
        }
    }

    private static bool IsVirtualCableLike(string name)
        => VirtualCableMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
