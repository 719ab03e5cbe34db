/*
 * Keeps the user's grants for unattended tasks (grants.json under the secrets folder). The grant
 * window issues and revokes them; the broker asks Find when a task requests a saved credential
 * without a prompt. A grant names a label, the targets and adapters it covers (none = any adapter),
 * an optional task id (blank = any task), an expiry and a use count that each match takes one of.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class SecretGrantStore
    {
        private static readonly object Gate = new object();
        private readonly string _path;

        public SecretGrantStore(string secretsRoot)
        {
            _path = Path.Combine(secretsRoot, "grants.json");
        }

        public SecretGrantRecord Issue(string label, List<string> targets, List<string> adapters, string taskId, TimeSpan ttl, int uses, string reason)
        {
            var now = DateTimeOffset.Now;
            var record = new SecretGrantRecord
            {
                Id = "gr_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
                Label = label ?? "",
                Targets = targets?.ToList() ?? new List<string>(),
                Adapters = adapters?.ToList() ?? new List<string>(),
                TaskId = (taskId ?? "").Trim(),
                CreatedAt = now.ToString("O"),
                ExpiresAt = now.Add(ttl).ToString("O"),
                UsesLeft = Math.Max(1, uses),
                Reason = reason ?? "",
            };
            lock (Gate)
            {
                var all = List().ToList();
                all.Add(record);
                SecretStoreFile.Write(_path, all);
            }
            return record;
        }

        /// <summary>The live grants, neither expired nor used up.</summary>
        public IReadOnlyList<SecretGrantRecord> List()
        {
            lock (Gate)
                return SecretStoreFile.Read<SecretGrantRecord>(_path).Where(x => x.UsesLeft > 0 && SecretStoreFile.IsLive(x.ExpiresAt)).ToList();
        }

        /// <summary>
        /// A live grant for this label and task that covers every target and adapter asked for, or
        /// null. A match takes one use.
        /// </summary>
        public SecretGrantRecord Find(string label, List<string> targets, List<string> adapters, string taskId)
        {
            lock (Gate)
            {
                var all = List().ToList();
                var grant = all.FirstOrDefault(g =>
                    string.Equals(g.Label, label, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(g.TaskId) || string.Equals(g.TaskId, (taskId ?? "").Trim(), StringComparison.Ordinal))
                    && (targets ?? new List<string>()).All(t => g.Targets.Contains(t, StringComparer.OrdinalIgnoreCase))
                    && (g.Adapters.Count == 0 || (adapters ?? new List<string>()).All(a => g.Adapters.Contains(a, StringComparer.OrdinalIgnoreCase))));
                if (grant == null) return null;
                grant.UsesLeft--;
                SecretStoreFile.Write(_path, all);
                return grant;
            }
        }

        public void Revoke(string id)
        {
            lock (Gate)
                SecretStoreFile.Write(_path, List().Where(x => !string.Equals(x.Id, id, StringComparison.Ordinal)).ToList());
        }

        public void RevokeByLabel(string label)
        {
            lock (Gate)
                SecretStoreFile.Write(_path, List().Where(x => !string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase)).ToList());
        }
    }
}
