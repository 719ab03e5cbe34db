/*
 * The "ssh" adapter: logs in to the credential's target (port 22 by default) with the saved
 * username and password and runs params.command there. The credential must list "ssh" among its
 * allowed binaries.
 */
using System;
using Renci.SshNet;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class SshSecretAdapter : ISecretAdapter
    {
        public string Name => "ssh";

        public SecretAdapterResult Execute(SecretExecutionContext context)
        {
            if (!SecretAdapterHelpers.IsBinaryAllowed(context.Item, "ssh"))
                return SecretAdapterHelpers.Refuse("BINARY_NOT_ALLOWED", "ssh is not in the credential's allowed binaries");
            var target = SecretTarget.Parse(context.Target, 22);
            if (target == null) return SecretAdapterHelpers.Refuse("BAD_TARGET", "bad target");
            var commandText = SecretAdapterHelpers.Param(context, "command");
            if (string.IsNullOrWhiteSpace(commandText)) return SecretAdapterHelpers.Refuse("BAD_REQUEST", "missing command");

            var info = new ConnectionInfo(target.Host, target.Port, context.Username ?? "",
                new PasswordAuthenticationMethod(context.Username ?? "", context.Secret ?? ""))
            {
                Timeout = TimeSpan.FromSeconds(20),
            };
            using var client = new SshClient(info);
            client.Connect();
            using var command = client.CreateCommand(commandText);
            command.CommandTimeout = TimeSpan.FromSeconds(SecretAdapterHelpers.IntParam(context, "timeoutSeconds", 120));
            var stdout = command.Execute();
            var exit = command.ExitStatus ?? -1;
            client.Disconnect();
            return new SecretAdapterResult
            {
                Ok = exit == 0,
                Code = exit == 0 ? "" : "EXIT_NONZERO",
                Message = exit == 0 ? "" : "remote command exited with code " + exit,
                ExitCode = exit,
                StdOut = stdout ?? "",
                StdErr = command.Error ?? "",
            };
        }
    }
}
