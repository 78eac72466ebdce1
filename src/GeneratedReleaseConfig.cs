/*
 * Holds the service API base URL as a compile-time constant.
 */
namespace GameMicSoundboard.App;

internal static class GeneratedReleaseConfig
{
    public const string ApiBaseUrl = "https://api.ralbevia.example";
}
