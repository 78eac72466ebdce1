/*
 * Carries a string error code alongside an invalid-operation exception message.
 */
namespace GameMicSoundboard.App.Core;

public sealed class ApiClientException : InvalidOperationException
{
    public ApiClientException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
