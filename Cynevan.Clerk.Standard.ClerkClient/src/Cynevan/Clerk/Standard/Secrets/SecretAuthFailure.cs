/*
 * Tells whether a tool's output or error says that the login itself was rejected (wrong user or
 * password), as opposed to any other failure. The broker then marks the saved credential as
 * needing re-entry, and the script bridge stops further attempts so that the account is not locked.
 */
using System;
using System.Linq;

namespace Cynevan.Clerk.Standard.Secrets
{
    public static class SecretAuthFailure
    {
        private static readonly string[] Signatures =
        {
            "access denied for user",              // MySQL
            "password authentication failed",      // PostgreSQL
            "login failed for user",               // SQL Server
            "permission denied (publickey",        // ssh
            "permission denied, please try again", // ssh
            "authentication failed",               // git, SSH.NET, generic
            "530 login incorrect",                 // FTP
            "530 user cannot log in",              // FTP
            "invalid username or password",
            "incorrect username or password",
            "invalid credentials",
            "bad credentials",
            "logon failure: unknown user name or bad password",
            "用户名或密码错误",
            "密码错误",
        };

        public static bool LooksLike(params string[] texts)
        {
            if (texts == null) return false;
            return texts.Where(t => !string.IsNullOrEmpty(t))
                .Any(t => Signatures.Any(s => t.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0));
        }
    }
}
