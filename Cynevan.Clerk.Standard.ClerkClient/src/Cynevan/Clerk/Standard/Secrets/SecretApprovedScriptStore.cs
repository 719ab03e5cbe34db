/*
 * The scripts the user approved for unattended runs, by their SHA-256 hash (approved-scripts.json
 * under the secrets folder, a JSON list of hashes). An unattended secret_run goes ahead only for a
 * script whose hash is in this list.
 */
using System;
using System.IO;
using System.Linq;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class SecretApprovedScriptStore
    {
        private readonly string _path;

        public SecretApprovedScriptStore(string secretsRoot)
        {
            _path = Path.Combine(secretsRoot, "approved-scripts.json");
        }

        public bool IsApproved(string hash)
        {
            if (string.IsNullOrWhiteSpace(hash)) return false;
            return SecretStoreFile.Read<string>(_path).Any(x => string.Equals(x, hash.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
