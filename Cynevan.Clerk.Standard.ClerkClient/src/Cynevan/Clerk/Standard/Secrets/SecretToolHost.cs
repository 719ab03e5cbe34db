/*
 * Exposes four secret tools to the task runner through one entry point, Handle, which takes a tool
 * name and JSON arguments and always answers with a JSON string. Initialize must run first. It
 * builds one SecretBroker over a vault, handle store, audit log, grant store and approved-script
 * store under dataHome/secrets, and keeps it in static state guarded by Gate. secret_request and
 * secret_run first bind the call to a task: an explicit taskId, else the current task, then the
 * validator. secret_exec and secret_fill act on a handle issued earlier. Loose JSON arguments are
 * coerced by the Get helpers, and every failure becomes an ok=false object with a code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.Secrets
{
    public static class SecretToolHost
    {
        /// <summary>
        /// Guards _broker and _grants so that Initialize, ResetForTests and the readers see them
        /// set or cleared together.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Null until Initialize succeeds and again after ResetForTests; while null, Handle answers
        /// NOT_INITIALIZED.
        /// </summary>
        private static SecretBroker _broker;
        private static SecretGrantStore _grants;
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Validates that a taskId names the task this instance is currently running (product code sets
        /// this). Invoked when secret_request is called with a taskId; if set and it returns false the
        /// request is rejected, so a secret can only reach the task that requested it. If unset, taskId
        /// is accepted as a label (tests / non-product use).
        /// </summary>
        public static Func<string, bool> TaskIdValidator { get; set; }

        /// <summary>Provides the task currently running on this machine, so a secret request made from a
        /// task's terminal can omit taskId and still be bound to that task. Product code sets this.</summary>
        public static Func<string> CurrentTaskIdProvider { get; set; }

        /// <summary>
        /// True only after Initialize has run with a non-blank dataHome.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                lock (Gate) return _broker != null;
            }
        }

        /// <summary>
        /// Product entry point: the prompt is the secret prompt window, wrapped so the user's
        /// auto-use choice is saved, and no approval callback is set.
        /// </summary>
        public static void Initialize(string dataHome)
        {
            Initialize(dataHome, PromptWithAutoUsePersistence(ClerkClient.Views.SecretPromptWindow.Show));
        }

        /// <summary>
        /// Wraps a prompt so the caller's "auto-use saved vault secrets" choice becomes the persisted
        /// default for subsequent requests.
        /// </summary>
        private static Func<SecretRequestInput, SecretPromptResult> PromptWithAutoUsePersistence(Func<SecretRequestInput, SecretPromptResult> inner)
        {
            return input =>
            {
                SecretPromptResult result = inner(input);
                // A null or cancelled answer leaves the saved auto-use default untouched.
                if (result != null && !result.Cancelled)
                {
                    try
                    {
                        // A failure to save is swallowed, so the user's answer is still returned
                        // to the broker.
                        ClerkClient.Services.ConfigService.SaveSecretAutoUseSaved(result.AutoUseSaved);
                    }
                    catch
                    {
                    }
                }
                return result;
            };
        }

        public static void Initialize(string dataHome, Func<SecretRequestInput, SecretPromptResult> prompt)
        {
            Initialize(dataHome, prompt, null);
        }

        /// <summary>
        /// Only the first successful call takes effect. Later calls return early and keep the
        /// original prompt and approval.
        /// </summary>
        public static void Initialize(string dataHome, Func<SecretRequestInput, SecretPromptResult> prompt, Func<SecretExecutionContext, bool> approval)
        {
            // A blank dataHome leaves the host disabled rather than creating stores in a relative
            // path.
            if (string.IsNullOrWhiteSpace(dataHome))
            {
                return;
            }

            lock (Gate)
            {
                if (_broker != null)
                {
                    return;
                }

                // All stores share dataHome/secrets; the vault itself is the vault.json file in
                // that folder.
                string secretsRoot = Path.Combine(dataHome, "secrets");
                SecretVault vault = new SecretVault(Path.Combine(secretsRoot, "vault.json"));
                SecretHandleStore handles = new SecretHandleStore(secretsRoot);
                SecretAuditLog audit = new SecretAuditLog(secretsRoot);
                _grants = new SecretGrantStore(secretsRoot);
                SecretHandleStore capturedHandles = handles;
                SecretAuditLog capturedAudit = audit;
                // A null prompt falls back to the bare window, without the auto-use persistence
                // wrapper used by the one-argument overload.
                Func<SecretRequestInput, SecretPromptResult> capturedPrompt = prompt ?? ClerkClient.Views.SecretPromptWindow.Show;
                // Script approval is always the approval window, whatever prompt or approval
                // callbacks were passed in.
                _broker = new SecretBroker(vault, capturedHandles, capturedAudit, capturedPrompt)
                {
                    Approval = approval,
                    Grants = _grants,
                    ScriptApproval = (context, hash, scriptName, allowReveal) => ClerkClient.Views.SecretScriptApprovalWindow.Show(context, hash, scriptName, allowReveal),
                    ApprovedScripts = new SecretApprovedScriptStore(secretsRoot)
                };
            }
        }

        /// <summary>
        /// Clears the task hooks as well, so one test's validator cannot leak into the next.
        /// </summary>
        public static void ResetForTests()
        {
            lock (Gate)
            {
                _broker = null;
                _grants = null;
                TaskIdValidator = null;
                CurrentTaskIdProvider = null;
            }
        }

        /// <summary>
        /// Null until Initialize succeeds and after ResetForTests.
        /// </summary>
        public static SecretGrantStore Grants
        {
            get
            {
                lock (Gate)
                {
                    return _grants;
                }
            }
        }

        /// <summary>
        /// Tool names are trimmed and case-insensitive, so " Secret_Run " routes to Run. Any
        /// exception thrown below is turned into an INTERNAL error carrying its message.
        /// </summary>
        public static string Handle(string tool, JsonObject args)
        {
            SecretBroker broker;
            lock (Gate)
            {
                // The broker is copied under the lock and used outside it, so Gate is not held
                // while prompts or commands run.
                broker = _broker;
            }

            if (broker == null)
            {
                return Error("NOT_INITIALIZED", "secret broker is not initialized");
            }

            try
            {
                switch ((tool ?? "").Trim().ToLowerInvariant())
                {
                    case "secret_request":
                        return Request(broker, args);
                    case "secret_exec":
                        return Exec(broker, args);
                    case "secret_fill":
                        return Fill(broker, args);
                    case "secret_run":
                        return Run(broker, args);
                    default:
                        return Error("BAD_TOOL", "unknown secret tool: " + tool);
                }
            }
            catch (Exception ex)
            {
                return Error("INTERNAL", ex.Message);
            }
        }

        private static string Request(SecretBroker broker, JsonObject args)
        {
            // GetString never returns null, so Trim is safe even when taskId is absent.
            string taskId = GetString(args, "taskId").Trim();
            if (string.IsNullOrWhiteSpace(taskId))
            {
                // No explicit taskId: bind the request to the task that is running on this machine.
                try { taskId = (CurrentTaskIdProvider?.Invoke() ?? "").Trim(); } catch { taskId = ""; }
            }

            // The validator only runs for a non-empty taskId. If neither an argument nor the
            // provider yields one, the request goes ahead with an empty TaskId.
            if (!string.IsNullOrWhiteSpace(taskId) && TaskIdValidator != null && !TaskIdValidator(taskId))
            {
                return Error("TASK_NOT_ACTIVE", "taskId is not the task currently running on this machine");
            }

            // Caller-supplied limits default to a 600-second lifetime and 3 uses; the auto-use
            // flag always comes from the saved setting, not from the arguments.
            SecretRequestInput input = new SecretRequestInput
            {
                Label = GetString(args, "label"),
                Purpose = GetString(args, "purpose"),
                Target = GetString(args, "target"),
                Username = GetString(args, "username"),
                TaskId = taskId,
                TtlSeconds = GetInt(args, "ttlSeconds", 600),
                Uses = GetInt(args, "uses", 3),
                AutoUseSaved = ClerkClient.Services.ConfigService.SecretAutoUseSaved
            };
            // Lists may be separated by commas, semicolons or spaces, so "exec, fill;browser"
            // yields exec, fill and browser with the empty pieces dropped.
            string adapters = GetString(args, "allowedAdapters");
            if (!string.IsNullOrWhiteSpace(adapters))
            {
                foreach (string item in adapters.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    input.AllowedAdapters.Add(item.Trim());
                }
            }

            string binaries = GetString(args, "allowedBinaries");
            if (!string.IsNullOrWhiteSpace(binaries))
            {
                foreach (string item in binaries.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    input.AllowedBinaries.Add(item.Trim());
                }
            }

            SecretRequestResult result = broker.Request(input);
            return JsonSerializer.Serialize(new
            {
                ok = result.Ok,
                code = result.Code,
                message = result.Message,
                handle = result.Handle,
                label = result.Label,
                username = result.Username,
                targets = result.Targets,
                usesLeft = result.UsesLeft
            }, JsonOptions);
        }

        /// <summary>
        /// Uses the same task binding as Request, but the grant is fixed at 600 seconds, one use
        /// and only the script adapter, whatever the caller sends.
        /// </summary>
        private static string Run(SecretBroker broker, JsonObject args)
        {
            string taskId = GetString(args, "taskId").Trim();
            if (string.IsNullOrWhiteSpace(taskId))
            {
                // Bind the script to the task running on this machine, like secret_request.
                try { taskId = (CurrentTaskIdProvider?.Invoke() ?? "").Trim(); } catch { taskId = ""; }
            }

            if (!string.IsNullOrWhiteSpace(taskId) && TaskIdValidator != null && !TaskIdValidator(taskId))
            {
                return Error("TASK_NOT_ACTIVE", "taskId is not the task currently running on this machine");
            }

            SecretRequestInput input = new SecretRequestInput
            {
                Label = GetString(args, "label"),
                Purpose = GetString(args, "purpose"),
                Target = GetString(args, "target"),
                Username = GetString(args, "username"),
                TaskId = taskId,
                TtlSeconds = 600,
                Uses = 1,
                AutoUseSaved = ClerkClient.Services.ConfigService.SecretAutoUseSaved,
                AllowedAdapters = new List<string> { "script" }
            };

            string script = GetString(args, "script");
            string scriptName = GetString(args, "scriptName");
            // Unnamed scripts are reported as "inline".
            if (string.IsNullOrWhiteSpace(scriptName)) scriptName = "inline";
            bool allowReveal = GetBool(args, "allowReveal");
            // Scripts get 120 seconds unless timeoutSeconds is given.
            int timeoutSeconds = GetInt(args, "timeoutSeconds", 120);

            SecretScriptResult result = broker.RunScript(input, script, scriptName, allowReveal, timeoutSeconds);
            JsonObject response = new JsonObject
            {
                ["ok"] = result.Ok,
                ["code"] = result.Code,
                ["message"] = result.Message,
                ["scriptHash"] = result.ScriptHash,
                ["stdout"] = result.StdOut,
                ["stderr"] = result.StdErr,
                ["exitCode"] = result.ExitCode
            };
            // A result that is valid JSON is embedded as a nested node; anything else is returned
            // as a plain string.
            if (!string.IsNullOrEmpty(result.ResultJson))
            {
                try { response["result"] = JsonNode.Parse(result.ResultJson); }
                catch { response["result"] = result.ResultJson; }
            }
            return response.ToJsonString(JsonOptions);
        }

        /// <summary>
        /// No task binding here: the handle from an earlier secret_request is all that identifies
        /// the grant.
        /// </summary>
        private static string Exec(SecretBroker broker, JsonObject args)
        {
            SecretAdapterResult result = broker.Exec(
                GetString(args, "handle"),
                GetString(args, "adapter"),
                GetString(args, "target"),
                ToParameters(args == null ? null : args["params"] as JsonObject));
            return JsonSerializer.Serialize(new
            {
                ok = result.Ok,
                code = result.Code,
                message = result.Message,
                exitCode = result.ExitCode,
                stdout = result.StdOut,
                stderr = result.StdErr
            }, JsonOptions);
        }

        private static string Fill(SecretBroker broker, JsonObject args)
        {
            // Top-level mode and submitSelector are written after params is copied, so they
            // override the same keys inside params.
            Dictionary<string, string> parameters = ToParameters(args == null ? null : args["params"] as JsonObject);
            string mode = GetString(args, "mode");
            if (!string.IsNullOrWhiteSpace(mode)) parameters["mode"] = mode;
            string submitSelector = GetString(args, "submitSelector");
            if (!string.IsNullOrWhiteSpace(submitSelector)) parameters["submitSelector"] = submitSelector;
            // allowUntrusted is always stripped, so callers cannot pass it through params; key
            // lookup ignores case, so "AllowUntrusted" is removed too.
            parameters.Remove("allowUntrusted");

            SecretAdapterResult result = broker.Fill(
                GetString(args, "handle"),
                GetString(args, "target"),
                GetString(args, "url"),
                GetString(args, "userSelector"),
                GetString(args, "passwordSelector"),
                parameters);
            // Unlike Exec, the reply carries no stderr.
            return JsonSerializer.Serialize(new
            {
                ok = result.Ok,
                code = result.Code,
                message = result.Message,
                exitCode = result.ExitCode,
                stdout = result.StdOut
            }, JsonOptions);
        }

        /// <summary>
        /// Flattens a JSON object to strings with case-insensitive keys. For example,
        /// {"a":null,"b":5,"c":"x","d":{"e":1}} gives a="", b="5", c="x" and d="{\"e\":1}". Keys
        /// differing only in case collapse, and the last one wins.
        /// </summary>
        private static Dictionary<string, string> ToParameters(JsonObject obj)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (obj == null)
            {
                return result;
            }

            foreach (KeyValuePair<string, JsonNode> pair in obj)
            {
                JsonNode node = pair.Value;
                if (node == null)
                {
                    result[pair.Key] = "";
                    continue;
                }

                JsonValue value = node as JsonValue;
                if (value != null)
                {
                    try
                    {
                        // Non-string values such as numbers or booleans throw from
                        // GetValue<string> and fall back to their text form.
                        result[pair.Key] = value.GetValue<string>() ?? value.ToString();
                    }
                    catch
                    {
                        result[pair.Key] = value.ToString();
                    }
                    continue;
                }

                result[pair.Key] = node.ToJsonString();
            }
            return result;
        }

        /// <summary>
        /// Missing args or a missing or null property give ""; a non-string value gives its JSON
        /// text, so 42 becomes "42".
        /// </summary>
        private static string GetString(JsonObject args, string name)
        {
            if (args == null)
            {
                return "";
            }
            JsonNode node = args[name];
            if (node == null)
            {
                return "";
            }
            try { return node.GetValue<string>() ?? ""; }
            catch { return node.ToString(); }
        }

        /// <summary>
        /// Accepts a JSON boolean or a string that bool.TryParse accepts, so "True" gives true; a
        /// number such as 1 gives false.
        /// </summary>
        private static bool GetBool(JsonObject args, string name)
        {
            if (args == null)
            {
                return false;
            }
            JsonNode node = args[name];
            if (node == null)
            {
                return false;
            }
            try { return node.GetValue<bool>(); }
            catch { return bool.TryParse(node.ToString(), out bool parsed) && parsed; }
        }

        /// <summary>
        /// Accepts a JSON integer or numeric text, so "900" gives 900. Anything unparsable, such as
        /// "abc" or 1.5, gives the fallback.
        /// </summary>
        private static int GetInt(JsonObject args, string name, int fallback)
        {
            if (args == null)
            {
                return fallback;
            }
            JsonNode node = args[name];
            if (node == null)
            {
                return fallback;
            }
            try { return node.GetValue<int>(); }
            catch { return int.TryParse(node.ToString(), out int parsed) ? parsed : fallback; }
        }

        /// <summary>
        /// The common failure shape, ok=false with a code and message, used for host-level errors
        /// before or outside the broker.
        /// </summary>
        private static string Error(string code, string message)
        {
            return JsonSerializer.Serialize(new
            {
                ok = false,
                code,
                message
            }, JsonOptions);
        }
    }
}
