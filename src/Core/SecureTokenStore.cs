/*
 * Keeps a single token in auth.token under the config directory, encrypted with Windows DPAPI for
 * the current user, so only that user account can decrypt it.
 */
using System.IO;
using System.Security.Cryptography;

namespace GameMicSoundboard.App.Core;

public sealed class SecureTokenStore
{
    private readonly string _tokenPath;

    public SecureTokenStore(string configDirectory)
    {
        _tokenPath = Path.Combine(configDirectory, "auth.token");
    }

    public void SaveToken(string token)
    {
        var data = System.Text.Encoding.UTF8.GetBytes(token);
        var encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        // Overwrites any existing token; write errors propagate to the caller.
        File.WriteAllBytes(_tokenPath, encrypted);
    }

    public string? LoadToken()
    {
        try
        {
            if (!File.Exists(_tokenPath)) return null;
            var encrypted = File.ReadAllBytes(_tokenPath);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(decrypted);
        }
        catch
        {
            // Any read or decrypt failure deletes the file and reports no token, so an unreadable
            // token is discarded instead of failing again on every load.
            ClearToken();
            return null;
        }
    }

    public void ClearToken()
    {
        try { if (File.Exists(_tokenPath)) File.Delete(_tokenPath); } catch { }
    }
}
