/*
 * The "cli" adapter: runs params.binary (which must be in the credential's allowed binaries) with
 * params.args, handing the secret in through the environment variable params.envName (default
 * CLERK_SECRET) and CLERK_SECRET, with CLERK_SECRET_USERNAME beside it.
 */
using System;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class CliSecretAdapter : ISecretAdapter
    {
        public string Name => "cli";

        public SecretAdapterResult Execute(SecretExecutionContext context)
        {
            var binary = SecretAdapterHelpers.Param(context, "binary");
            if (string.IsNullOrWhiteSpace(binary)) return SecretAdapterHelpers.Refuse("BAD_REQUEST", "missing binary");
            if (!SecretAdapterHelpers.IsBinaryAllowed(context.Item, binary))
                return SecretAdapterHelpers.Refuse("BINARY_NOT_ALLOWED", binary + " is not in the credential's allowed binaries");
            var envName = SecretAdapterHelpers.Param(context, "envName", "CLERK_SECRET");
            if (!SecretAdapterHelpers.IsSafeEnvName(envName)) return SecretAdapterHelpers.Refuse("BAD_REQUEST", "invalid envName");
            var timeoutMs = Math.Clamp(SecretAdapterHelpers.IntParam(context, "timeoutSeconds", 45), 1, 300) * 1000;
            context.Parameters.TryGetValue("stdin", out var stdin);
            return SecretProcess.RunWithEnv(SecretProcess.ResolveExecutable(binary), SecretAdapterHelpers.Param(context, "args"),
                SecretAdapterHelpers.SecretEnv(context, envName), SecretAdapterHelpers.Param(context, "workingDirectory"), timeoutMs, stdin);
        }
    }
}
