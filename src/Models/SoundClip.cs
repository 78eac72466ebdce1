using System.Text.Json.Serialization;

namespace GameMicSoundboard.App.Models;

/// <summary>
/// 可播放音效的元数据描述。
/// </summary>
public sealed class SoundClip
{
    /// <summary>
    /// 音效唯一标识符。
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// 音效短名称，显示在 SoundPad 按钮上。
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// 绑定的快捷键字符串。例如："F7"、"F1+A"、"F1+B"。
    /// </summary>
    public string? Hotkey { get; set; }
    /// <summary>
    /// 用户自定义裁剪起点。0 = 从音频开头播放。单位：毫秒。
    /// </summary>
    public int StartMs { get; set; } = 0;

    /// <summary>
    /// 用户自定义裁剪终点。null = 播放到音频末尾。单位：毫秒。
    /// </summary>
    public int? EndMs { get; set; }

    /// <summary>
    /// 音效源文件路径。
    /// </summary>
    public string FilePath { get; set; } = "";

    /// <summary>
    /// 音效音量（0.0 - 1.0）。
    /// </summary>
    public float Volume { get; set; } = 0.7f;

    /// <summary>
    /// 淡入时长（毫秒）。设为 0 禁用。
    /// </summary>
    public int FadeInMs { get; set; } = 20;

    /// <summary>
    /// 淡出时长（毫秒）。
    /// </summary>
    public int FadeOutMs { get; set; } = 150;

    /// <summary>
    /// 是否允许循环播放。
    /// </summary>
    public bool Loop { get; set; } = false;

    /// <summary>
    /// 是否为背景音乐（BGM）。
    /// </summary>
    public bool IsBgm { get; set; } = false;

    /// <summary>
    /// 单个音效文件最大允许时长（秒）。
    /// </summary>
    public int MaxDurationSec { get; set; } = 90;

    /// <summary>
    /// 是否允许在「排位/对局模式」下使用。
    /// </summary>
    public bool AllowInRankedMode { get; set; } = true;

    /// <summary>
    /// 分类 ID。
    /// </summary>
    public string CategoryId { get; set; } = "default";

    /// <summary>
    /// 标签列表。用于多标签筛选。
    /// </summary>
    public List<string> Tags { get; set; } = new List<string>();

    /// <summary>
    /// 历史响度分析缓存信息。
    /// </summary>
    public LoudnessAnalysisCache? LoudnessAnalysis { get; set; }

    /// <summary>
    /// 批量删除勾选状态标记（不序列化）。
    /// </summary>
    [JsonIgnore]
    public bool IsSelectedForBatchDelete { get; set; }
}
