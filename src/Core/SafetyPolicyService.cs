/*
 * Decides whether a clip may play under the active playback profile and tracks cooldowns. CanPlay
 * checks the profile's ranked, loop and BGM rules, then a global and a per-clip cooldown. It
 * records nothing itself, so cooldowns only take effect if the caller calls RecordPlay after a
 * clip plays.
 */
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Core;

/// <summary>
/// Message is empty when Allowed is true; otherwise it says why the clip may not play.
/// </summary>
public sealed record PlaybackDecision(bool Allowed, string Message)
{
    public static PlaybackDecision Allow() => new(true, string.Empty);

    public static PlaybackDecision Deny(string message) => new(false, message);
}

public sealed class SafetyPolicyService
{
    private readonly Dictionary<string, DateTimeOffset> _lastClipPlay = new();
    /// <summary>
    /// MinValue lets the first global cooldown check pass.
    /// </summary>
    private DateTimeOffset _lastGlobalPlay = DateTimeOffset.MinValue;
    private PlaybackProfile _currentProfile;

    public SafetyPolicyService(IEnumerable<PlaybackProfile> profiles, string selectedProfileId)
    {
        Profiles = profiles.ToList();
        // Falls back to the first given profile, then to the first default profile, when no
        // profile has the selected id.
        _currentProfile = Profiles.FirstOrDefault(p => p.Id == selectedProfileId) ?? Profiles.FirstOrDefault() ?? ConfigService.GetDefaultProfiles()[0];
    }

    public IReadOnlyList<PlaybackProfile> Profiles { get; }

    public PlaybackDecision CanPlay(SoundClip clip)
    {
        // Only a profile whose Id is exactly "ranked" enforces the clip's AllowInRankedMode flag.
        if (_currentProfile.Id == "ranked" && !clip.AllowInRankedMode)
        {
            return PlaybackDecision.Deny("排位安全模式下不允许播放该音效。");
        }

        if (clip.Loop && !_currentProfile.AllowLoop)
        {
            return PlaybackDecision.Deny("当前模式禁止循环音效进麦。");
        }

        if (clip.IsBgm && !_currentProfile.AllowBgmToMainOutput)
        {
            return PlaybackDecision.Deny("当前模式默认不允许 BGM 进麦。");
        }

        var now = DateTimeOffset.Now;
        if ((now - _lastGlobalPlay).TotalMilliseconds < _currentProfile.GlobalCooldownMs)
        {
            return PlaybackDecision.Deny("全局冷却中，稍等一下再播放。");
        }

        if (_lastClipPlay.TryGetValue(clip.Id, out var lastClipPlay) &&
            (now - lastClipPlay).TotalMilliseconds < _currentProfile.SameClipCooldownMs)
        {
            return PlaybackDecision.Deny("这个音效正在冷却中。");
        }

        return PlaybackDecision.Allow();
    }

    public void RecordPlay(SoundClip clip)
    {
        _lastGlobalPlay = DateTimeOffset.Now;
        _lastClipPlay[clip.Id] = _lastGlobalPlay;
    }

    /// <summary>
    /// Switching profiles keeps the existing timestamps, which are then judged against the new
    /// profile's cooldown lengths.
    /// </summary>
    public void ApplyProfile(PlaybackProfile profile) => _currentProfile = profile;

    public PlaybackProfile GetCurrentProfile() => _currentProfile;
}
