/*
 * The plain records of the secret tools: what a task asks for (SecretRequestInput) and gets back
 * (SecretRequestResult), the user's answer in the prompt window (SecretPromptResult), what an
 * adapter or script is handed (SecretExecutionContext) and returns (SecretAdapterResult,
 * SecretScriptResult, SecretScriptBridgeResult), the script approval decision, one audit line,
 * and the stored handle and grant records. Times are round-trip ISO 8601 strings, as in the vault.
 */
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class SecretRequestInput
    {
        public string Label { get; set; } = "";
        public string Purpose { get; set; } = "";
        public string Target { get; set; } = "";
        public string Username { get; set; } = "";
        /// <summary>Non-empty for an unattended task: then only a grant may answer, never a prompt.</summary>
        public string TaskId { get; set; } = "";
        public int TtlSeconds { get; set; }
        public int Uses { get; set; }
        public bool AutoUseSaved { get; set; }
        public List<string> AllowedAdapters { get; set; } = new List<string>();
        public List<string> AllowedBinaries { get; set; } = new List<string>();
        public bool HasSavedSecret { get; set; }
        public bool NeedsReentry { get; set; }
        /// <summary>The saved secret, decrypted only for the prompt window to prefill.</summary>
        public string PrefillSecret { get; set; } = "";
    }

    public sealed class SecretRequestResult
    {
        public bool Ok { get; set; }
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        public string Handle { get; set; } = "";
        public string Label { get; set; } = "";
        public string Username { get; set; } = "";
        public List<string> Targets { get; set; } = new List<string>();
        public string ExpiresAt { get; set; } = "";
        public int UsesLeft { get; set; }
    }

    public sealed class SecretPromptResult
    {
        public bool Cancelled { get; set; }
        public string Secret { get; set; } = "";
        public string Username { get; set; } = "";
        /// <summary>Save the entered secret in the vault; otherwise it lives only with the handle.</summary>
        public bool Remember { get; set; }
        /// <summary>Use the secret already in the vault instead of an entered one.</summary>
        public bool UseSaved { get; set; }
        /// <summary>The user's choice to use saved secrets without asking next time.</summary>
        public bool AutoUseSaved { get; set; }
    }

    public sealed class SecretExecutionContext
    {
        public SecretVaultItem Item { get; set; }
        public string Adapter { get; set; } = "";
        public string Username { get; set; } = "";
        /// <summary>Plaintext, in memory only; never written to a file, a log or a result.</summary>
        public string Secret { get; set; } = "";
        public string Target { get; set; } = "";
        public IReadOnlyDictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    }

    public sealed class SecretAdapterResult
    {
        public bool Ok { get; set; }
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        public int ExitCode { get; set; }
        public string StdOut { get; set; } = "";
        public string StdErr { get; set; } = "";
    }

    public sealed class SecretScriptResult
    {
        public bool Ok { get; set; }
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        public string ScriptHash { get; set; } = "";
        public int ExitCode { get; set; }
        public string StdOut { get; set; } = "";
        public string StdErr { get; set; } = "";
        /// <summary>The JSON the script handed to clerk.done, or empty.</summary>
        public string ResultJson { get; set; } = "";
    }

    public sealed class SecretScriptBridgeResult
    {
        public bool Ok { get; set; }
        /// <summary>The target rejected the credential while the script ran.</summary>
        public bool AuthFailed { get; set; }
        public string ResultJson { get; set; } = "";
        public string Error { get; set; } = "";
    }

    public sealed class SecretScriptApprovalDecision
    {
        public bool Allowed { get; set; }
        public bool AllowReveal { get; set; }
    }

    public sealed class SecretAuditEvent
    {
        public string Time { get; set; } = "";
        public string Event { get; set; } = "";
        public string Handle { get; set; } = "";
        public string Label { get; set; } = "";
        public string Target { get; set; } = "";
        public string Adapter { get; set; } = "";
        public string Decision { get; set; } = "";
        public string Reason { get; set; } = "";
        public string ScriptHash { get; set; } = "";
        public string ScriptName { get; set; } = "";
        public int ExitCode { get; set; }
    }

    /// <summary>A short-lived handle: the label it stands for, where it may be used, and how often.</summary>
    public sealed class SecretHandleRecord
    {
        public string Handle { get; set; } = "";
        public string Label { get; set; } = "";
        public List<string> Targets { get; set; } = new List<string>();
        public string ExpiresAt { get; set; } = "";
        public int UsesLeft { get; set; }
    }

    /// <summary>A user's standing permission for unattended tasks to use one saved credential.</summary>
    public sealed class SecretGrantRecord
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        public List<string> Targets { get; set; } = new List<string>();
        /// <summary>Empty means any adapter.</summary>
        public List<string> Adapters { get; set; } = new List<string>();
        /// <summary>Empty means any unattended task on this machine.</summary>
        public string TaskId { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
        public int UsesLeft { get; set; }
        public string Reason { get; set; } = "";
    }
}
