/*
 * Issues and resolves the short-lived handles that stand for a credential in the task's tool calls
 * (handles.json under the secrets folder). A handle carries the label, the targets it may be used
 * on, an expiry time and a use count; an expired or used-up handle resolves to null and is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class SecretHandleStore
    {
        private static readonly object Gate = new object();
        private readonly string _path;

        public SecretHandleStore(string secretsRoot)
        {
            _path = Path.Combine(secretsRoot, "handles.json");
        }

        public SecretHandleRecord Issue(string label, List<string> targets, TimeSpan ttl, int uses)
        {
            var record = new SecretHandleRecord
            {
                Handle = "sh_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                Label = label ?? "",
                Targets = targets?.ToList() ?? new List<string>(),
                ExpiresAt = DateTimeOffset.Now.Add(ttl).ToString("O"),
                UsesLeft = Math.Max(1, uses),
            };
            lock (Gate)
            {
                var all = Live(SecretStoreFile.Read<SecretHandleRecord>(_path));
                all.Add(record);
                SecretStoreFile.Write(_path, all);
            }
            return record;
        }

        /// <summary>
        /// The live record for a handle, or null. With consumeUse one use is taken, so the record
        /// returned shows the uses left after this one.
        /// </summary>
        public SecretHandleRecord Resolve(string handle, bool consumeUse)
        {
            if (string.IsNullOrWhiteSpace(handle)) return null;
            lock (Gate)
            {
                var stored = SecretStoreFile.Read<SecretHandleRecord>(_path);
                var all = Live(stored);
                var rec = all.FirstOrDefault(x => string.Equals(x.Handle, handle.Trim(), StringComparison.Ordinal));
                if (rec != null && consumeUse) rec.UsesLeft--;
                if ((rec != null && consumeUse) || all.Count != stored.Count) SecretStoreFile.Write(_path, Live(all));
                return rec;
            }
        }

        public void RevokeAll()
        {
            lock (Gate) SecretStoreFile.Write(_path, new List<SecretHandleRecord>());
        }

        private static List<SecretHandleRecord> Live(List<SecretHandleRecord> all)
        {
            return all.Where(x => x.UsesLeft > 0 && SecretStoreFile.IsLive(x.ExpiresAt)).ToList();
        }
    }
}
