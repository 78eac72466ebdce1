namespace GameMicSoundboard.App.Models;

/// <summary>
/// 适用于特定程序的播放配置。
/// 例如：对局模式、语音聊天模式、创作模式、仅监听模式等。
/// </summary>
public sealed class PlaybackProfile
{
    /// <summary>
    /// 配置唯一标识符。
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// 配置显示名称。
    /// 对局模式 / VoiceChat模式 / 创作模式 / 仅监听
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// 单路 SoundPad 混音母线音量上限（0.0-1.0）。
    /// </summary>
    public float MasterVolumeLimit { get; set; } = 0.7f;

    /// <summary>
    /// 是否允许音效循环播放。
    /// </summary>
    public bool AllowLoop { get; set; } = false;

    /// <summary>
    /// 单个音效最大播放时长（秒）。
    /// </summary>
    public int MaxClipDurationSec { get; set; } = 3;

    /// <summary>
    /// 同一音效再次播放的冷却时间（毫秒）。
    /// 防止按钮高频触发导致同一音效同时播放多次。
    /// </summary>
    public int SameClipCooldownMs { get; set; } = 3000;

    /// <summary>
    /// 任意音效两次播放之间的全局冷却时间（毫秒）。
    /// </summary>
    public int GlobalCooldownMs { get; set; } = 1000;

    /// <summary>
    /// 是否启用音频限幅器，防止多路音效叠加导致削峰爆麦。
    /// </summary>
    public bool LimiterEnabled { get; set; } = true;

    /// <summary>
    /// 是否允许 BGM 混入主输出。
    /// </summary>
    public bool AllowBgmToMainOutput { get; set; } = false;

    /// <summary>
    /// The display name is returned so the profile can be shown directly in bound lists and combo
    /// boxes; an unnamed profile shows as an empty string.
    /// </summary>
    public override string ToString() => Name;
}
