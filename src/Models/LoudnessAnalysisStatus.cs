/*
 * String constants recording whether a loudness analysis succeeded or failed.
 */
namespace GameMicSoundboard.App.Models;

public static class LoudnessAnalysisStatus
{
    public const string Success = "Success";
    public const string Failed = "Failed";
}
