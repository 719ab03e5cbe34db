/*
 * Lists the secrets saved in the vault, decrypted in memory, so that text uploaded from this
 * machine (chat history) can be run through SecretRedactor.RedactKnown. Longer secrets come first,
 * so that a secret containing another is blanked whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cynevan.Clerk.Standard.Secrets
{
    public static class SecretRedactionProvider
    {
        public static IReadOnlyList<KeyValuePair<string, string>> KnownValues(SecretVault vault)
        {
            var list = new List<KeyValuePair<string, string>>();
            if (vault == null) return list;
            foreach (var item in vault.List())
            {
                // An item the protector cannot decrypt (no protector, other user) is skipped.
                string secret;
                try { secret = SecretVault.Unprotect(item); } catch { continue; }
                if (!string.IsNullOrEmpty(secret)) list.Add(new KeyValuePair<string, string>(item.Label, secret));
            }
            return list.OrderByDescending(x => x.Value.Length).ToList();
        }
    }
}
