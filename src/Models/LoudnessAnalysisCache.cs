namespace GameMicSoundboard.App.Models;

/// <summary>
/// 音频文件历史响度分析结果缓存实体。
/// </summary>
public sealed class LoudnessAnalysisCache
{
    /// <summary>
    /// 原音频源文件路径。
    /// </summary>
    public string FilePath { get; set; } = "";

    /// <summary>
    /// 原文件大小（字节）。
    /// </summary>
    public long FileSizeBytes { get; set; }

    /// <summary>
    /// 原文件最后写入时间（UTC）。
    /// </summary>
    public DateTime FileLastWriteUtc { get; set; }

    /// <summary>
    /// 分析状态字符串。
    /// </summary>
    public string Status { get; set; } = LoudnessAnalysisStatus.Success;

    /// <summary>
    /// 失败时记录的诊断信息。
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 分析发生的时刻（UTC）。
    /// </summary>
    public DateTime AnalyzedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 综合响度（LUFS）。
    /// </summary>
    public double IntegratedLufs { get; set; }

    /// <summary>
    /// 峰值（dBFS）。
    /// </summary>
    public double PeakDbfs { get; set; }

    /// <summary>
    /// 分析生成当时所依据的目标 LUFS（默认 -16.0）。
    /// </summary>
    public double TargetLufs { get; set; } = -16.0;

    /// <summary>
    /// 是否开启峰值保护钳制。
    /// </summary>
    public bool PeakProtectionEnabled { get; set; } = true;

    /// <summary>
    /// 最终建议的增益计算值（分贝）。
    /// </summary>
    public double NormalizeGainDb { get; set; }
}
