namespace GameMicSoundboard.App.Models;

public enum LoginState
{
    LoggedOut,
    LoggedIn
}

public enum AccountStatus
{
    LoggedOut,
    Active,
    Disabled
}

/// <summary>
/// Unknown, SyncError and SyncRequired mean the membership could not be confirmed from the service.
/// </summary>
public enum MembershipState
{
    Unknown,
    Free,
    VIP,
    VIPExpired,
    SyncError,
    SyncRequired
}
