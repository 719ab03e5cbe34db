/*
 * The Windows ISecretProtector: DPAPI for the current user (System.Security.Cryptography.
 * ProtectedData). The app's start assigns it to ClerkServices.SecretProtector; the vault, the
 * cached sign-in token and the remote unlock passwords are encrypted through it.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Cynevan.Clerk.Standard.ClerkClient.Abstractions;

namespace Cynevan.Clerk.Standard.Secrets
{
    [SupportedOSPlatform("windows")]
    public sealed class SecretProtector : ISecretProtector
    {
        public byte[] Protect(byte[] plain)
        {
            return ProtectedData.Protect(plain ?? new byte[0], null, DataProtectionScope.CurrentUser);
        }

        public byte[] Unprotect(byte[] cipher)
        {
            return ProtectedData.Unprotect(cipher ?? new byte[0], null, DataProtectionScope.CurrentUser);
        }
    }
}
