/*
 * The records SecretVault stores: the file holds a list of items, and each item is one labelled
 * login with its encrypted secret, the targets it may be used on and the adapters and binaries
 * allowed to use it. Times are round-trip ISO 8601 strings.
 */
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.Secrets;

public sealed class SecretVaultFile
{
    public List<SecretVaultItem> Items { get; set; } = new();
}

public sealed class SecretVaultItem
{
    public string Label { get; set; } = "";
    public string Type { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>Base64 of the protector's blob; see SecretVault.Protect.</summary>
    public string SecretCipher { get; set; } = "";
    public List<string> Targets { get; set; } = new();
    public List<string> AllowedAdapters { get; set; } = new();
    public List<string> AllowedBinaries { get; set; } = new();
    public bool NeedsReentry { get; set; }
    public string CreatedAt { get; set; } = "";
    public string? LastUsedAt { get; set; }
    public string? LastAuthFailureAt { get; set; }
}
