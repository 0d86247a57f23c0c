using System.Security.Cryptography;
using System.Text;

namespace EvtaRio.Security.Services;

/// <summary>
/// Protects secrets with Windows DPAPI for the current user and stores them as base64.
/// </summary>
public sealed class SecretProtector
{
    public string Protect(string text) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    public string Unprotect(string text) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
}
