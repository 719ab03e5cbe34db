/*
 * The "ftp" adapter: connects to the credential's target (port 21 by default) with the saved
 * username and secret and runs params.operation on params.remotePath: list (default), download to
 * params.localPath, upload from params.localPath, or delete.
 */
using System.Linq;
using System.Text.Json.Nodes;
using FluentFTP;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class FtpSecretAdapter : ISecretAdapter
    {
        public string Name => "ftp";

        public SecretAdapterResult Execute(SecretExecutionContext context)
        {
            var target = SecretTarget.Parse(context.Target, 21);
            if (target == null) return SecretAdapterHelpers.Refuse("BAD_TARGET", "bad target");
            var operation = SecretAdapterHelpers.Param(context, "operation", "list").Trim().ToLowerInvariant();
            var remotePath = SecretAdapterHelpers.Param(context, "remotePath", "/");
            var localPath = SecretAdapterHelpers.Param(context, "localPath");
            if ((operation == "download" || operation == "upload") && string.IsNullOrWhiteSpace(localPath))
                return SecretAdapterHelpers.Refuse("BAD_REQUEST", "missing localPath");

            using var client = new FtpClient(target.Host, context.Username ?? "", context.Secret ?? "", target.Port);
            client.Connect();
            switch (operation)
            {
                case "list":
                    var items = new JsonArray(client.GetListing(remotePath).Select(x => (JsonNode)new JsonObject
                    {
                        ["name"] = x.Name,
                        ["type"] = x.Type.ToString().ToLowerInvariant(),
                        ["size"] = x.Size,
                        ["modified"] = x.Modified.ToString("O"),
                    }).ToArray());
                    return new SecretAdapterResult { Ok = true, StdOut = items.ToJsonString() };
                case "download":
                    return Status(client.DownloadFile(localPath, remotePath), "downloaded " + remotePath + " to " + localPath);
                case "upload":
                    return Status(client.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, true), "uploaded " + localPath + " to " + remotePath);
                case "delete":
                    client.DeleteFile(remotePath);
                    return new SecretAdapterResult { Ok = true, StdOut = "deleted " + remotePath };
                default:
                    return SecretAdapterHelpers.Refuse("BAD_REQUEST", "unknown ftp operation: " + operation);
            }
        }

        private static SecretAdapterResult Status(FtpStatus status, string done)
        {
            return status == FtpStatus.Failed
                ? SecretAdapterHelpers.Refuse("FTP_FAILED", "transfer failed")
                : new SecretAdapterResult { Ok = true, StdOut = done };
        }
    }
}
