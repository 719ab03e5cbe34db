/*
 * The "git" adapter: runs git with params.args in params.workingDirectory. The credential reaches
 * git through a credential helper set in the child's environment (GIT_CONFIG_*), which prints the
 * username and password from environment variables, so neither appears on a command line or in a
 * file. The credential must list "git" among its allowed binaries.
 */
using System;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class GitSecretAdapter : ISecretAdapter
    {
        public string Name => "git";

        public SecretAdapterResult Execute(SecretExecutionContext context)
        {
            if (!SecretAdapterHelpers.IsBinaryAllowed(context.Item, "git"))
                return SecretAdapterHelpers.Refuse("BINARY_NOT_ALLOWED", "git is not in the credential's allowed binaries");
            var args = SecretAdapterHelpers.Param(context, "args");
            if (string.IsNullOrWhiteSpace(args)) return SecretAdapterHelpers.Refuse("BAD_REQUEST", "missing args");
            var env = SecretAdapterHelpers.SecretEnv(context, null);
            // The empty first helper clears any helper from the user's own config, so only ours answers.
            env["GIT_CONFIG_COUNT"] = "2";
            env["GIT_CONFIG_KEY_0"] = "credential.helper";
            env["GIT_CONFIG_VALUE_0"] = "";
            env["GIT_CONFIG_KEY_1"] = "credential.helper";
            env["GIT_CONFIG_VALUE_1"] = "!f() { test \"$1\" = get || exit 0; echo \"username=$CLERK_SECRET_USERNAME\"; echo \"password=$CLERK_SECRET\"; }; f";
            env["GIT_TERMINAL_PROMPT"] = "0";
            var timeoutMs = Math.Clamp(SecretAdapterHelpers.IntParam(context, "timeoutSeconds", 120), 1, 600) * 1000;
            context.Parameters.TryGetValue("stdin", out var stdin);
            return SecretProcess.RunWithEnv(SecretProcess.ResolveExecutable("git"), args, env, SecretAdapterHelpers.Param(context, "workingDirectory"), timeoutMs, stdin);
        }
    }
}
