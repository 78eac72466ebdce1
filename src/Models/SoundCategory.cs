/*
 * Stores one sound category's name, hotkey, playback mode, volume, sequential index and sort
 * order, raising PropertyChanged only when an observed value actually changes. Setters normalize
 * input rather than rejecting it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GameMicSoundboard.App.Models;

/// <summary>
/// 音效分类。包含排序信息和播放模式。
/// </summary>
public sealed class SoundCategory : INotifyPropertyChanged
{
    /// <summary>
    /// 分类唯一标识符。
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// 分类名称。
    /// </summary>
    public string Name
    {
        get => _name;
        set { if (_name == value) return; _name = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// 分类专属全局快捷键。
    /// </summary>
    public string? Hotkey
    {
        get => _hotkey;
        set { if (_hotkey == value) return; _hotkey = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// 播放模式：Random（随机） 或 Sequential（顺序）。
    /// </summary>
    public string PlaybackMode
    {
        get => _playbackMode;
        // Any value other than the Sequential constant, including null, is stored as Random, so
        // the getter only ever returns one of the two modes.
        set { var newVal = value == CategoryPlaybackModes.Sequential ? CategoryPlaybackModes.Sequential : CategoryPlaybackModes.Random; if (_playbackMode == newVal) return; _playbackMode = newVal; OnPropertyChanged(); }
    }

    /// <summary>
    /// 分类音量（0.0 - 1.0）。
    /// </summary>
    public float Volume
    {
        get => _volume;
        // Clamping happens before comparing, so setting 1.5 while volume is 1.0 stores 1.0 and
        // raises no event; changes under 0.001 are also ignored.
        set { var c = Math.Clamp(value, 0f, 1f); if (Math.Abs(_volume - c) < 0.001f) return; _volume = c; OnPropertyChanged(); }
    }

    /// <summary>
    /// 顺序播放模式下记录下一个将要播放的音效索引。
    /// </summary>
    public int NextClipIndex { get; set; } = 0;

    /// <summary>
    /// 分类在列表中的排序序号。
    /// </summary>
    public int SortOrder { get; set; } = 0;

    private string _name = "";
    private string? _hotkey;
    private string _playbackMode = CategoryPlaybackModes.Random;
    private float _volume = 1.0f;

    /// <summary>
    /// Only Name, Hotkey, PlaybackMode and Volume raise this event; NextClipIndex and SortOrder
    /// change silently.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
