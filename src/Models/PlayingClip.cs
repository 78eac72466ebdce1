namespace GameMicSoundboard.App.Models;

/// <summary>
/// 当前正在播放的音效注册项。
/// </summary>
public sealed class PlayingClip
{
    /// <summary>
    /// 播放实例唯一标识符。
    /// </summary>
    public string PlaybackId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// 对应的 SoundClip.Id。
    /// </summary>
    public string ClipId { get; init; } = "";

    /// <summary>
    /// 音效显示名称。
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// 播放开始时间。
    /// </summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.Now;
}
