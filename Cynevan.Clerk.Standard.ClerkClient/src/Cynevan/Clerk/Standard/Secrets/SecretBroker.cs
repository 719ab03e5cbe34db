/*
 * Brokers access to stored and typed-in credentials so callers work through short-lived handles
 * instead of the secret text. Request checks a label against the vault, then takes one of three
 * routes (an unattended grant, a saved credential used silently, or the prompt callback) and
 * issues a handle with a lifetime and a use count. Exec, Fill and RunScript each spend one use of
 * a handle, check the target and adapter rules, decrypt the secret and pass it to an adapter or
 * script runner. Their output is redacted and truncated, and login failures mark the credential
 * for re-entry. Secrets typed without "remember" live only in this instance's in-memory maps,
 * keyed by handle, until RevokeAll clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class SecretBroker
    {
        /// <summary>
        /// Character limit for each redacted stdout and stderr text returned from Exec and Fill;
        /// TrimOutput cuts anything longer.
        /// </summary>
        private const int MaxOutputChars = 200000;

        private readonly SecretVault _vault;
        private readonly SecretHandleStore _handles;
        private readonly SecretAuditLog _audit;
        /// <summary>
        /// Adapter implementations keyed by name, ignoring case, so "MySQL" and "mysql" resolve to
        /// the same entry and a later registration under either spelling replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, ISecretAdapter> _adapters = new Dictionary<string, ISecretAdapter>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plaintext secrets the user typed without choosing to remember them, keyed by handle;
        /// GetSecret checks this map before decrypting from the vault, so a typed secret overrides
        /// any saved one for that handle.
        /// </summary>
        private readonly Dictionary<string, string> _ephemeral = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Metadata-only items (label, username, targets, allowed adapters and binaries, no cipher)
        /// for handles whose label has no vault entry, so handle-based calls can still check
        /// targets and adapters.
        /// </summary>
        private readonly Dictionary<string, SecretVaultItem> _ephemeralItems = new Dictionary<string, SecretVaultItem>(StringComparer.Ordinal);
        /// <summary>
        /// Callback that shows the credential prompt and returns the user's answer; Request is the
        /// only caller, and exceptions it throws become a PROMPT_ERROR result.
        /// </summary>
        private readonly Func<SecretRequestInput, SecretPromptResult> _prompt;

        /// <summary>
        /// All four dependencies are required; the built-in adapters are then registered under
        /// their own names, and any later Register call with the same name replaces one of them.
        /// </summary>
        public SecretBroker(SecretVault vault, SecretHandleStore handles, SecretAuditLog audit, Func<SecretRequestInput, SecretPromptResult> prompt)
        {
            _vault = vault ?? throw new ArgumentNullException(nameof(vault));
            _handles = handles ?? throw new ArgumentNullException(nameof(handles));
            _audit = audit ?? throw new ArgumentNullException(nameof(audit));
            _prompt = prompt ?? throw new ArgumentNullException(nameof(prompt));
            Register(new HttpSecretFillAdapter());
            Register(new FormSecretFillAdapter());
            Register(new BrowserSecretFillAdapter());
            Register(new MySqlSecretAdapter());
            Register(new PostgreSqlSecretAdapter());
            Register(new FtpSecretAdapter());
            Register(new CliSecretAdapter());
            Register(new GitSecretAdapter());
            Register(new SshSecretAdapter());
        }

        public SecretVault Vault { get { return _vault; } }
        /// <summary>
        /// Source of pre-approved grants for unattended requests; while it is null, every request
        /// that carries a TaskId fails with INPUT_REQUIRED.
        /// </summary>
        public SecretGrantStore Grants { get; set; }

        /// <summary>Per-use user confirmation for secret execution (optional).</summary>
        public Func<SecretExecutionContext, bool> Approval { get; set; }

        /// <summary>Per-script confirmation and reveal decision (optional). If null, attended script requests are denied.</summary>
        public Func<SecretExecutionContext, string, string, bool, SecretScriptApprovalDecision> ScriptApproval { get; set; }

        /// <summary>Approved script hashes for unattended execution.</summary>
        public SecretApprovedScriptStore ApprovedScripts { get; set; }

        /// <summary>
        /// Fallback adapter list used when neither the saved item nor the request names any, and
        /// for the unattended grant lookup when the saved item has none.
        /// </summary>
        private static readonly string[] DefaultAdapters = new[] { "http", "browser", "mysql", "postgres", "ftp", "sqlserver", "ssh", "git", "curl", "cli" };

        /// <summary>
        /// Null adapters and adapters with a blank name are ignored without error; otherwise the
        /// adapter is stored under its name and replaces any earlier adapter whose name matches
        /// ignoring case.
        /// </summary>
        public void Register(ISecretAdapter adapter)
        {
            if (adapter == null || string.IsNullOrWhiteSpace(adapter.Name)) return;
            _adapters[adapter.Name] = adapter;
        }

        /// <summary>
        /// Returns a handle result rather than the secret; failures come back as Ok=false with a
        /// code and are not audited by Fail itself, only where the code writes an audit event
        /// explicitly.
        /// </summary>
        public SecretRequestResult Request(SecretRequestInput input)
        {
            if (input == null) return Fail("BAD_REQUEST", "missing request");
            if (string.IsNullOrWhiteSpace(input.Label)) return Fail("BAD_REQUEST", "missing label");
            // The saved item, or null, decides the route: a TaskId needs it, AutoUseSaved uses it
            // when it is not flagged for re-entry, and otherwise it seeds the prompt.
            var existing = _vault.Find(input.Label);

            // Unattended task mode: use a pre-approved silent grant, never prompt the UI.
            if (!string.IsNullOrWhiteSpace(input.TaskId))
            {
                if (existing == null) return Fail("INPUT_REQUIRED", "unattended request needs a saved credential");
                if (existing.NeedsReentry) return Fail("INPUT_REQUIRED", "saved password was rejected; user must re-enter it");
                // With no explicit target, the handle covers every target of the saved item; an
                // explicit target is trimmed and must be one of those targets, compared ignoring
                // case.
                var targetList = string.IsNullOrWhiteSpace(input.Target) ? existing.Targets.ToList() : new List<string> { input.Target.Trim() };
                if (targetList.Count == 0) return Fail("BAD_REQUEST", "missing target");
                // Every requested target must already be among the saved item's targets, so an
                // unattended task can never widen the set a credential may be used on.
                if (targetList.Any(t => !existing.Targets.Contains(t, StringComparer.OrdinalIgnoreCase))) return Fail("TARGET_NOT_ALLOWED", "target not allowed");
                // The grant must match label, targets, adapters and the task id; a null Grants
                // store yields a null grant and the deny path below.
                var grant = Grants?.Find(existing.Label, targetList, EffectiveAdapters(existing), input.TaskId);
                if (grant == null)
                {
                    _audit.Write(new SecretAuditEvent { Event = "request", Label = existing.Label, Target = string.Join(",", targetList), Decision = "deny", Reason = "unattended grant missing" });
                    return Fail("INPUT_REQUIRED", "no valid unattended grant; ask the user to authorize this task");
                }
                // TTL and use count follow the same rule on all three routes: TtlSeconds 0 gives
                // 600 s, 10 gives 30 s (the floor), 900 stays 900; Uses 0 or -2 gives 3, 5 stays
                // 5.
                var taskTtl = TimeSpan.FromSeconds(Math.Max(30, input.TtlSeconds <= 0 ? 600 : input.TtlSeconds));
                var taskUses = Math.Max(1, input.Uses <= 0 ? 3 : input.Uses);
                var taskRec = _handles.Issue(existing.Label, targetList, taskTtl, taskUses);
                _audit.Write(new SecretAuditEvent { Event = "request", Handle = taskRec.Handle, Label = existing.Label, Target = string.Join(",", targetList), Decision = "allow", Reason = "grant:" + grant.Id });
                return new SecretRequestResult { Ok = true, Handle = taskRec.Handle, Label = existing.Label, Username = existing.Username, Targets = targetList, ExpiresAt = taskRec.ExpiresAt, UsesLeft = taskRec.UsesLeft };
            }

            // Silent path: saved credential for this target -- no prompt.
            if (input.AutoUseSaved && existing != null && !existing.NeedsReentry)
            {
                // Same target rule as the unattended route, but no grant is needed; an item
                // flagged NeedsReentry never reaches here and falls through to the prompt instead.
                var autoTargets = string.IsNullOrWhiteSpace(input.Target) ? existing.Targets.ToList() : new List<string> { input.Target.Trim() };
                if (autoTargets.Count == 0) return Fail("BAD_REQUEST", "missing target");
                if (autoTargets.Any(t => !existing.Targets.Contains(t, StringComparer.OrdinalIgnoreCase))) return Fail("TARGET_NOT_ALLOWED", "target not allowed");
                var autoTtl = TimeSpan.FromSeconds(Math.Max(30, input.TtlSeconds <= 0 ? 600 : input.TtlSeconds));
                var autoUses = Math.Max(1, input.Uses <= 0 ? 3 : input.Uses);
                var autoRec = _handles.Issue(existing.Label, autoTargets, autoTtl, autoUses);
                _audit.Write(new SecretAuditEvent { Event = "request", Handle = autoRec.Handle, Label = existing.Label, Target = string.Join(",", autoTargets), Decision = "allow", Reason = "auto-saved" });
                return new SecretRequestResult { Ok = true, Handle = autoRec.Handle, Label = existing.Label, Username = existing.Username, Targets = autoTargets, ExpiresAt = autoRec.ExpiresAt, UsesLeft = autoRec.UsesLeft };
            }

            // Adapter lists from the saved item and the request are merged, not replaced; the
            // defaults apply only when both are empty before filtering.
            var allowedAdapters = new List<string>();
            if (existing != null) allowedAdapters.AddRange(existing.AllowedAdapters);
            if (input.AllowedAdapters != null) allowedAdapters.AddRange(input.AllowedAdapters);
            if (allowedAdapters.Count == 0) allowedAdapters = DefaultAdapters.ToList();
            // Blank entries are dropped, the rest trimmed and de-duplicated ignoring case, keeping
            // the first spelling: saved ["mysql"] plus requested [" MySQL ", "ssh"] gives
            // ["mysql", "ssh"].
            allowedAdapters = allowedAdapters.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            var allowedBinaries = new List<string>();
            if (existing != null) allowedBinaries.AddRange(existing.AllowedBinaries);
            if (input.AllowedBinaries != null) allowedBinaries.AddRange(input.AllowedBinaries);
            allowedBinaries = allowedBinaries.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // The prompt gets a fresh input built from the merged lists, with the saved username
            // preferred over the requested one and, when a usable saved secret exists, its
            // decrypted text as PrefillSecret (empty if decryption fails).
            var promptInput = new SecretRequestInput
            {
                Label = input.Label,
                Purpose = input.Purpose ?? "",
                Target = input.Target ?? "",
                Username = existing?.Username ?? (input.Username ?? ""),
                AllowedAdapters = allowedAdapters,
                AllowedBinaries = allowedBinaries,
                TtlSeconds = input.TtlSeconds,
                Uses = input.Uses,
                HasSavedSecret = existing != null && !existing.NeedsReentry,
                NeedsReentry = existing != null && existing.NeedsReentry,
                AutoUseSaved = input.AutoUseSaved,
                PrefillSecret = (existing != null && !existing.NeedsReentry) ? SafeUnprotect(existing) : "",
            };
            SecretPromptResult prompt;
            try { prompt = _prompt(promptInput); }
            catch (Exception ex)
            {
                _audit.Write(new SecretAuditEvent { Event = "request", Label = input.Label, Decision = "error", Reason = ex.Message });
                return Fail("PROMPT_ERROR", ex.Message);
            }
            if (prompt == null || prompt.Cancelled) return Fail("CANCELLED", "user cancelled");
            // UseSaved counts only when a saved item exists; the check order means UseSaved with
            // no saved item and an empty secret reports "empty secret", and only a non-empty typed
            // secret reaches "no saved secret".
            var useSavedFill = prompt.UseSaved && existing != null;
            if (!useSavedFill && string.IsNullOrEmpty(prompt.Secret)) return Fail("BAD_REQUEST", "empty secret");
            if (prompt.UseSaved && existing == null) return Fail("BAD_REQUEST", "no saved secret");
            // Targets follow the same rule as the silent routes, but with no saved item and no
            // explicit target the list is empty and the request fails after the prompt was shown.
            var targets = string.IsNullOrWhiteSpace(input.Target) ? (existing != null ? existing.Targets.ToList() : new List<string>()) : new List<string> { input.Target.Trim() };
            if (targets.Count == 0) return Fail("BAD_REQUEST", "missing target");
            var username = !string.IsNullOrWhiteSpace(prompt.Username) ? prompt.Username.Trim() : promptInput.Username;
            var effectiveAdapters = promptInput.AllowedAdapters.Count > 0 ? promptInput.AllowedAdapters : DefaultAdapters.ToList();

            // Remember saves the typed secret encrypted, replacing the stored item for this label
            // and keeping its original CreatedAt; with UseSaved the vault is left untouched.
            if (!useSavedFill && prompt.Remember)
            {
                _vault.Upsert(new SecretVaultItem
                {
                    Label = input.Label,
                    Type = "username_password",
                    Username = username,
                    SecretCipher = SecretVault.Protect(prompt.Secret),
                    Targets = targets,
                    AllowedAdapters = effectiveAdapters,
                    AllowedBinaries = promptInput.AllowedBinaries,
                    CreatedAt = existing != null && !string.IsNullOrEmpty(existing.CreatedAt) ? existing.CreatedAt : DateTimeOffset.Now.ToString("O"),
                });
            }
            // Same TTL and use-count rule as the other routes.
            var ttl = TimeSpan.FromSeconds(Math.Max(30, input.TtlSeconds <= 0 ? 600 : input.TtlSeconds));
            var uses = Math.Max(1, input.Uses <= 0 ? 3 : input.Uses);
            var record = _handles.Issue(input.Label, targets, ttl, uses);
            // Unremembered secrets are kept only in memory against the new handle, so they work
            // for this handle's lifetime and are lost on RevokeAll.
            if (!useSavedFill && !prompt.Remember) _ephemeral[record.Handle] = prompt.Secret;
            // With no vault item for the label, the handle would otherwise find no item in Exec or
            // Fill, so a metadata copy is kept beside the ephemeral secret.
            if (!useSavedFill && !prompt.Remember && existing == null)
                _ephemeralItems[record.Handle] = new SecretVaultItem { Label = input.Label, Type = "username_password", Username = username, Targets = targets, AllowedAdapters = effectiveAdapters, AllowedBinaries = promptInput.AllowedBinaries, CreatedAt = DateTimeOffset.Now.ToString("O") };
            _audit.Write(new SecretAuditEvent { Event = "request", Handle = record.Handle, Label = input.Label, Target = string.Join(",", targets), Decision = "allow" });
            return new SecretRequestResult { Ok = true, Handle = record.Handle, Label = input.Label, Username = username, Targets = targets, ExpiresAt = record.ExpiresAt, UsesLeft = record.UsesLeft };
        }

        /// <summary>
        /// Requires a label and an explicit target, obtains a handle through Request (which may
        /// prompt), spends one use of it at once, and runs the script only after grant or approval
        /// checks; the script hash is attached to every result, including early failures.
        /// </summary>
        public SecretScriptResult RunScript(SecretRequestInput input, string script, string scriptName, bool allowReveal, int timeoutSeconds)
        {
            var hash = SecretScriptRunner.Hash(script);
            if (input == null) return new SecretScriptResult { Ok = false, Code = "BAD_REQUEST", Message = "missing request", ScriptHash = hash };
            if (string.IsNullOrWhiteSpace(script)) return new SecretScriptResult { Ok = false, Code = "BAD_SCRIPT", Message = "empty script", ScriptHash = hash };
            if (string.IsNullOrWhiteSpace(input.Label)) return new SecretScriptResult { Ok = false, Code = "BAD_REQUEST", Message = "missing label", ScriptHash = hash };
            if (string.IsNullOrWhiteSpace(input.Target)) return new SecretScriptResult { Ok = false, Code = "BAD_REQUEST", Message = "missing target", ScriptHash = hash };

            // Request applies its own routing here, so a TaskId input goes through the unattended
            // grant path before the script-specific approval checks below.
            var request = Request(input);
            if (!request.Ok) return new SecretScriptResult { Ok = false, Code = request.Code, Message = request.Message, ScriptHash = hash };

            // The handle was issued just above, so this spends the first of its uses; a use count
            // of 1 leaves none for later Exec calls.
            var rec = _handles.Resolve(request.Handle, consumeUse: true);
            if (rec == null) return new SecretScriptResult { Ok = false, Code = "HANDLE_EXPIRED", Message = "handle missing or expired", ScriptHash = hash };
            var item = _vault.Find(rec.Label) ?? FindEphemeralItem(request.Handle);
            if (item == null) return new SecretScriptResult { Ok = false, Code = "CREDENTIAL_NOT_FOUND", Message = "credential not found", ScriptHash = hash };
            var target = input.Target.Trim();
            // The target must be covered by both the handle and the item; the item may be the
            // vault entry or the ephemeral metadata copy.
            if (!rec.Targets.Contains(target, StringComparer.OrdinalIgnoreCase) || !item.Targets.Contains(target, StringComparer.OrdinalIgnoreCase))
                return new SecretScriptResult { Ok = false, Code = "TARGET_NOT_ALLOWED", Message = "target not allowed", ScriptHash = hash };
            var secret = GetSecret(request.Handle, item);
            if (secret == null) return new SecretScriptResult { Ok = false, Code = "VAULT_LOCKED", Message = "cannot decrypt credential", ScriptHash = hash };

            var ctx = new SecretExecutionContext
            {
                Item = item,
                Adapter = "script",
                Username = item.Username,
                Secret = secret,
                Target = target,
                Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["scriptName"] = scriptName ?? "",
                    ["scriptHash"] = hash
                }
            };

            SecretScriptApprovalDecision decision;
            // Unattended runs never reveal plaintext and need the script's hash in
            // ApprovedScripts; attended runs ask ScriptApproval, and a missing callback counts as
            // a denial.
            if (!string.IsNullOrWhiteSpace(input.TaskId))
            {
                if (allowReveal) return new SecretScriptResult { Ok = false, Code = "REVEAL_NOT_ALLOWED", Message = "unattended scripts cannot reveal plaintext", ScriptHash = hash };
                if (ApprovedScripts == null || !ApprovedScripts.IsApproved(hash))
                    return new SecretScriptResult { Ok = false, Code = "INPUT_REQUIRED", Message = "script is not approved for unattended use", ScriptHash = hash };
                decision = new SecretScriptApprovalDecision { Allowed = true, AllowReveal = false };
            }
            else
            {
                try
                {
                    decision = ScriptApproval?.Invoke(ctx, script, hash, allowReveal) ?? new SecretScriptApprovalDecision { Allowed = false, AllowReveal = false };
                }
                catch (Exception ex)
                {
                    _audit.Write(new SecretAuditEvent { Event = "script", Label = item.Label, Target = target, Adapter = "script", ScriptHash = hash, ScriptName = scriptName ?? "", Decision = "error", Reason = ex.Message });
                    return new SecretScriptResult { Ok = false, Code = "APPROVAL_ERROR", Message = ex.Message, ScriptHash = hash };
                }
            }
            if (!decision.Allowed)
            {
                _audit.Write(new SecretAuditEvent { Event = "script", Label = item.Label, Target = target, Adapter = "script", ScriptHash = hash, ScriptName = scriptName ?? "", Decision = "deny", Reason = "user denied script" });
                return new SecretScriptResult { Ok = false, Code = "USER_DENIED", Message = "user denied script", ScriptHash = hash };
            }

            // Plaintext is revealed only when the caller asked for it and the approver also
            // allowed it.
            var reveal = allowReveal && decision.AllowReveal;
            var result = SecretScriptRunner.Run(ctx, script, scriptName, reveal, timeoutSeconds, _audit, hash);
            result.ScriptHash = hash;
            // A BAD_CREDENTIAL result flags the saved item, so later requests for this label skip
            // the silent routes and unattended ones fail until the user re-enters it.
            if (string.Equals(result.Code, "BAD_CREDENTIAL", StringComparison.OrdinalIgnoreCase))
                _vault.MarkNeedsReentry(item.Label);
            _vault.Touch(item.Label);
            _audit.Write(new SecretAuditEvent { Event = "script", Label = item.Label, Target = target, Adapter = "script", ScriptHash = hash, ScriptName = scriptName ?? "", Decision = result.Ok ? "allow" : "failed", Reason = result.Code ?? "", ExitCode = result.ExitCode });
            return result;
        }

        /// <summary>
        /// Spends one use of the handle before any other check, so a call that is then denied (bad
        /// target, adapter, approval) still uses it up.
        /// </summary>
        public SecretAdapterResult Exec(string handle, string adapter, string target, IReadOnlyDictionary<string, string> parameters)
        {
            // Resolve returns null for unknown, expired or exhausted handles; every denial goes
            // through Deny and is audited.
            var rec = _handles.Resolve(handle, consumeUse: true);
            if (rec == null) return Deny("HANDLE_EXPIRED", "handle missing, expired or exhausted", handle, null, target, adapter);
            var item = _vault.Find(rec.Label) ?? FindEphemeralItem(handle);
            if (item == null) return Deny("CREDENTIAL_NOT_FOUND", "credential not found", handle, rec.Label, target, adapter);
            // The target must appear in both the handle's targets and the item's targets, ignoring
            // case.
            if (!rec.Targets.Contains(target, StringComparer.OrdinalIgnoreCase) || !item.Targets.Contains(target, StringComparer.OrdinalIgnoreCase))
                return Deny("TARGET_NOT_ALLOWED", "target not allowed", handle, item.Label, target, adapter);
            // An item with an empty adapter list allows any adapter; the adapter must still be
            // registered to run.
            if (item.AllowedAdapters.Count > 0 && !item.AllowedAdapters.Contains(adapter, StringComparer.OrdinalIgnoreCase))
                return Deny("ADAPTER_NOT_ALLOWED", "adapter not allowed", handle, item.Label, target, adapter);
            if (!_adapters.TryGetValue(adapter, out var impl))
                return Deny("ADAPTER_NOT_FOUND", "adapter not implemented", handle, item.Label, target, adapter);
            var secret = GetSecret(handle, item);
            if (secret == null) return Deny("VAULT_LOCKED", "cannot decrypt credential", handle, item.Label, target, adapter);
            var context = new SecretExecutionContext
            {
                Item = item, Adapter = adapter, Username = item.Username, Secret = secret, Target = target,
                Parameters = parameters ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            };
            // The approval callback sees the full context, including the decrypted secret, and is
            // skipped when null.
            if (Approval != null && !Approval(context))
                return Deny("USER_DENIED", "user denied this use", handle, item.Label, target, adapter);
            SecretAdapterResult result;
            try
            {
                result = impl.Execute(context) ?? new SecretAdapterResult { Ok = false, Code = "ADAPTER_ERROR", Message = "empty adapter result" };
            }
            catch (Exception ex)
            {
                result = new SecretAdapterResult { Ok = false, Code = "ADAPTER_ERROR", Message = ex.Message };
            }
            // Secret and label are redacted from all returned text before truncation, so the cut
            // never leaves a partial secret past the redaction.
            result.StdOut = TrimOutput(SecretRedactor.Redact(result.StdOut, secret, item.Label));
            result.StdErr = TrimOutput(SecretRedactor.Redact(result.StdErr, secret, item.Label));
            result.Message = SecretRedactor.Redact(result.Message, secret, item.Label);
            // Only failed results are checked for login-failure text; a match flags the item for
            // re-entry and replaces the code and message.
            if (!result.Ok && SecretAuthFailure.LooksLike(result.StdErr, result.StdOut, result.Message))
            {
                _vault.MarkNeedsReentry(item.Label);
                result.Code = "BAD_CREDENTIAL";
                result.Message = "saved password was rejected; user must re-enter it";
            }
            _vault.Touch(item.Label);
            _audit.Write(new SecretAuditEvent { Event = "exec", Handle = handle, Label = item.Label, Target = target, Adapter = adapter, Decision = result.Ok ? "allow" : "failed", Reason = result.Code ?? "", ExitCode = result.ExitCode });
            return result;
        }

        /// <summary>
        /// Uses the "mode" parameter (trimmed, lower-cased, default "http") as the adapter name,
        /// then follows the same handle, target, adapter, decrypt and approval sequence as Exec.
        /// </summary>
        public SecretAdapterResult Fill(string handle, string target, string url, string userSelector, string passwordSelector, IReadOnlyDictionary<string, string> parameters)
        {
            var rec = _handles.Resolve(handle, consumeUse: true);
            if (rec == null) return Deny("HANDLE_EXPIRED", "handle missing, expired or exhausted", handle, null, target, "http");
            var item = _vault.Find(rec.Label) ?? FindEphemeralItem(handle);
            if (item == null) return Deny("CREDENTIAL_NOT_FOUND", "credential not found", handle, rec.Label, target, "http");
            if (!rec.Targets.Contains(target, StringComparer.OrdinalIgnoreCase) || !item.Targets.Contains(target, StringComparer.OrdinalIgnoreCase))
                return Deny("TARGET_NOT_ALLOWED", "target not allowed", handle, item.Label, target, "http");
            var mode = "http";
            // A blank or missing mode keeps "http"; " Browser " becomes "browser".
            if (parameters != null && parameters.TryGetValue("mode", out var m) && !string.IsNullOrWhiteSpace(m))
                mode = m.Trim().ToLowerInvariant();
            if (item.AllowedAdapters.Count > 0 && !item.AllowedAdapters.Contains(mode, StringComparer.OrdinalIgnoreCase))
                return Deny("ADAPTER_NOT_ALLOWED", "adapter not allowed", handle, item.Label, target, mode);
            if (!_adapters.TryGetValue(mode, out var impl))
            {
                _audit.Write(new SecretAuditEvent { Event = "fill", Handle = handle, Label = item.Label, Target = target, Adapter = mode, Decision = "deny", Reason = "adapter not implemented" });
                return new SecretAdapterResult { Ok = false, Code = "NOT_SUPPORTED", Message = "fill mode '" + mode + "' is not implemented; use mode=http" };
            }
            var secret = GetSecret(handle, item);
            if (secret == null) return Deny("VAULT_LOCKED", "cannot decrypt credential", handle, item.Label, target, mode);

            // Caller parameters are copied first, so the explicit url and selector arguments
            // overwrite any parameters with the same keys, ignoring case.
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (parameters != null) foreach (var kv in parameters) p[kv.Key] = kv.Value;
            p["url"] = url ?? "";
            p["userSelector"] = userSelector ?? "";
            p["passwordSelector"] = passwordSelector ?? "";
            var context = new SecretExecutionContext
            {
                Item = item, Adapter = mode, Username = item.Username, Secret = secret, Target = target, Parameters = p,
            };
            if (Approval != null && !Approval(context))
                return Deny("USER_DENIED", "user denied this use", handle, item.Label, target, mode);
            SecretAdapterResult result;
            try
            {
                result = impl.Execute(context) ?? new SecretAdapterResult { Ok = false, Code = "ADAPTER_ERROR", Message = "empty adapter result" };
            }
            catch (Exception ex)
            {
                result = new SecretAdapterResult { Ok = false, Code = "ADAPTER_ERROR", Message = ex.Message };
            }
            result.StdOut = TrimOutput(SecretRedactor.Redact(result.StdOut, secret, item.Label));
            result.StdErr = TrimOutput(SecretRedactor.Redact(result.StdErr, secret, item.Label));
            result.Message = SecretRedactor.Redact(result.Message, secret, item.Label);
            // A failure whose code contains "401" or "403" (for example "HTTP_403"), a failure
            // whose stderr or message looks like a login failure, or stdout that looks like one
            // even on success, all turn the result into a BAD_CREDENTIAL failure.
            if ((!result.Ok && !string.IsNullOrEmpty(result.Code) && (result.Code.IndexOf("401", StringComparison.Ordinal) >= 0 || result.Code.IndexOf("403", StringComparison.Ordinal) >= 0))
                || (!result.Ok && SecretAuthFailure.LooksLike(result.StdErr, result.Message)) || SecretAuthFailure.LooksLike(result.StdOut))
            {
                _vault.MarkNeedsReentry(item.Label);
                result.Ok = false;
                result.Code = "BAD_CREDENTIAL";
                result.Message = "saved password was rejected; user must re-enter it";
            }
            _vault.Touch(item.Label);
            _audit.Write(new SecretAuditEvent { Event = "fill", Handle = handle, Label = item.Label, Target = target, Adapter = mode, Decision = result.Ok ? "allow" : "failed", Reason = result.Code ?? "", ExitCode = result.ExitCode });
            return result;
        }

        /// <summary>
        /// Ends every issued handle and drops all in-memory secrets and metadata items; saved vault
        /// items are not affected.
        /// </summary>
        public void RevokeAll()
        {
            _handles.RevokeAll();
            _ephemeral.Clear();
            _ephemeralItems.Clear();
        }

        /// <summary>
        /// Returns null for a blank handle or one with no metadata copy, which callers treat as
        /// CREDENTIAL_NOT_FOUND.
        /// </summary>
        private SecretVaultItem FindEphemeralItem(string handle)
        {
            if (string.IsNullOrEmpty(handle)) return null;
            return _ephemeralItems.TryGetValue(handle, out var eph) ? eph : null;
        }

        /// <summary>
        /// An in-memory secret for the handle wins over the vault; a null return means decryption
        /// failed and becomes VAULT_LOCKED for the caller.
        /// </summary>
        private string GetSecret(string handle, SecretVaultItem item)
        {
            if (!string.IsNullOrEmpty(handle) && _ephemeral.TryGetValue(handle, out var eph)) return eph;
            try { return SecretVault.Unprotect(item); } catch { return null; }
        }

        /// <summary>
        /// Null becomes an empty string; 250,000 characters become the first 200,000 plus a
        /// truncation marker.
        /// </summary>
        private static string TrimOutput(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= MaxOutputChars) return text ?? "";
            return text.Substring(0, MaxOutputChars) + "\n...[truncated]";
        }

        /// <summary>
        /// Writes a "deny" audit event with null fields replaced by empty strings and the reason
        /// formatted as "CODE: message", then returns the matching failure.
        /// </summary>
        private SecretAdapterResult Deny(string code, string message, string handle, string label, string target, string adapter)
        {
            _audit.Write(new SecretAuditEvent { Event = "deny", Handle = handle ?? "", Label = label ?? "", Target = target ?? "", Adapter = adapter ?? "", Decision = "deny", Reason = code + ": " + message });
            return new SecretAdapterResult { Ok = false, Code = code, Message = message };
        }

        /// <summary>
        /// Unlike GetSecret, failures here yield an empty string, so the prompt simply shows no
        /// prefill.
        /// </summary>
        private static string SafeUnprotect(SecretVaultItem item)
        {
            try { return SecretVault.Unprotect(item) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the item's own list instance when it has entries, otherwise a fresh copy of the
        /// defaults.
        /// </summary>
        private static List<string> EffectiveAdapters(SecretVaultItem item)
        {
            if (item == null || item.AllowedAdapters == null || item.AllowedAdapters.Count <= 0)
                return DefaultAdapters.ToList();
            return item.AllowedAdapters;
        }

        /// <summary>
        /// Builds the failure result only; nothing is written to the audit log here.
        /// </summary>
        private SecretRequestResult Fail(string code, string message)
        {
            return new SecretRequestResult { Ok = false, Code = code, Message = message };
        }
    }
}
