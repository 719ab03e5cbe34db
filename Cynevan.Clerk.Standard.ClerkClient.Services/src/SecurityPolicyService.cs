/*
 * Keeps one process-wide enterprise security policy in memory, loads it lazily from ConfigService,
 * and writes it back whenever ApplyFromServer or Clear replaces it. The four cached fields are
 * guarded by Gate, and each public reader calls EnsureLoaded first, so the first access of any
 * kind triggers the load. The Decide* methods turn the cached policy into action strings by rule
 * matching. A null policy allows everything, and input that matches no rule falls back to the
 * policy's Posture. ApplyToConfig projects the same policy into a JsonObject config, rebuilding
 * the permission, share and experimental keys on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.Security;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public static class SecurityPolicyService
    {
        public const string SettingsKey = "securityPolicy";
        public const string SettingsVersionKey = "securityPolicyVersion";

        /// <summary>
        /// A single lock guards all cached fields. Each Decide* method copies Policy into a local
        /// once, so one decision sees one policy even if ApplyFromServer swaps it at the same time.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Property names are matched case-insensitively, so incoming JSON binds to
        /// SecurityPolicyDto whatever casing its field names use.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };

        /// <summary>
        /// Null means no policy. In that state every Decide* method returns allow and
        /// IsWorkspaceAllowed returns true.
        /// </summary>
        private static SecurityPolicyDto _policy;
        private static string _policyJson = "";
        private static string _policyVersion = "";
        /// <summary>
        /// Set inside the lock before the load runs, so the load from ConfigService happens at most
        /// once. After that, only ApplyFromServer and Clear change the cache.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// 本地工具名 → 触发在线生效的能力 id（与 securityActionCatalog 一致）。
        ///
        /// 仅收录会在本机改宿主环境 / 跨进程升级 / 敏感操作的工具；只读引导与人类交互类工具不列入。
        /// 命中能力时优先于平台 <see cref="SafeLocalTools"/> 放行，否则 client_upgrade 等会被误放行。
        /// </summary>
        private static readonly Dictionary<string, string> LocalToolCapability =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "publish_server_release", "server_release_publish" },
                { "share_session_to_user", "share" },
                { "client_upgrade", "client_upgrade" },
                { "client_update_check", "client_upgrade" },
                { "client_wecom_unbind", "wecom_unbind" },
            };

        /// <summary>
        /// 本地平台只读引导与人类交互类工具：未被 MCP 规则覆盖时直接放行。
        /// </summary>
        private static readonly HashSet<string> SafeLocalTools =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "client_guide_read",
                "client_guide_open",
                "client_feedback_form",
                "client_feedback_submit",
                "client_feedback_cancel",
                "client_update_ask",
                "client_wecom_status",
                "client_wecom_bind_code",
            };

        /// <summary>
        /// 本地工具名 → 绑定在线权限键（与 OpenCode 工具名一致）。
        /// </summary>
        private static readonly Dictionary<string, string> LocalToolPermissionKey =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "skill_install",        "skill" },
                { "dispatch",             "task" },
                { "worker_submit_plan",   "task" },
                { "worker_submit_result", "task" },
                { "worker_claim_task",    "task" },
            };

        public static bool HasPolicy
        {
            get { EnsureLoaded(); lock (Gate) { return _policy != null; } }
        }

        public static SecurityPolicyDto Policy
        {
            get { EnsureLoaded(); lock (Gate) { return _policy; } }
        }

        /// <summary>是否存在需要强制生效的企管策略（非「全部允许」基线）。</summary>
        public static bool HasEnforcingPolicy
        {
            get
            {
                var p = Policy;
                return p != null && !SecurityPolicyBaseline.IsNonRestrictive(p);
            }
        }

        public static string PolicyJson
        {
            get { EnsureLoaded(); lock (Gate) { return _policyJson; } }
        }

        public static string PolicyVersion
        {
            get { EnsureLoaded(); lock (Gate) { return _policyVersion; } }
        }

        /// <summary>策略 JSON 的 SHA256 摘要（十六进制），用于在线端展示「客户端策略是否已同步」。</summary>
        public static string PolicyHash
        {
            get
            {
                // Hashes the exact stored JSON text as UTF-8, so reformatted but equivalent JSON
                // gives a different hash. An empty policy yields "" rather than a hash of nothing.
                // SHA-256 gives 32 bytes, which become 64 lowercase hex characters.
                var json = PolicyJson;
                if (string.IsNullOrEmpty(json))
                    return "";
                using (var sha = SHA256.Create())
                {
                    var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(json));
                    var sb = new StringBuilder(digest.Length * 2);
                    foreach (var b in digest) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
        }

        public static string Posture
        {
            get
            {
                var p = Policy;
                if (p == null) return "allow";
                // Returns allow when there is no policy. Any posture that SecurityAction.IsValid
                // rejects is reported as deny, the same fail-closed rule Parse applies.
                return SecurityAction.IsValid(p.Posture) ? p.Posture : "deny";
            }
        }

        public static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_loaded) return;
                _loaded = true;
                // A null JSON value is stored as "", and Parse(null) returns a null policy, so an
                // empty configuration means allow-all.
                var json = ConfigService.SecurityPolicyJson;
                _policyVersion = ConfigService.SecurityPolicyVersion;
                _policyJson = json ?? "";
                _policy = Parse(json);
            }
        }

        /// <summary>
        /// 应用来自 SignalR <c>securityPolicy</c> 的策略并写入磁盘。返回是否发生变更（JSON 或版本号不同）。
        /// 变更后由调用方重算后端 config。
        /// </summary>
        public static bool ApplyFromServer(string json, string policyVersion)
        {
            EnsureLoaded();
            // Parsing runs outside the lock because it touches no shared state. The lock covers
            // only the compare, swap and save.
            var parsed = Parse(json);
            lock (Gate)
            {
                // Null and "" compare as equal, and the comparison is ordinal on raw text. For
                // example, the same policy sent with different whitespace counts as changed.
                var sameJson = string.Equals(_policyJson ?? "", json ?? "", StringComparison.Ordinal);
                var sameVersion = string.Equals(_policyVersion ?? "", policyVersion ?? "", StringComparison.Ordinal);
                var changed = !sameJson || !sameVersion;
                _policyJson = json ?? "";
                _policyVersion = policyVersion ?? "";
                _policy = parsed;
                // The policy is saved even when nothing changed. Malformed JSON is also stored,
                // because Parse has already turned it into a deny-posture policy.
                ConfigService.SaveSecurityPolicy(_policyJson, _policyVersion);
                return changed;
            }
        }

        /// <summary>清除管控：恢复「全部允许」兜底（场景切换时调用）。</summary>
        public static void Clear()
        {
            EnsureLoaded();
            lock (Gate)
            {
                // A null policy makes every Decide* method return allow. Saving empty strings
                // makes the next process load find no policy.
                _policy = null;
                _policyJson = "";
                _policyVersion = "";
                ConfigService.SaveSecurityPolicy("", "");
            }
        }

        /// <summary>
        /// Blank input returns null, meaning no policy. A literal JSON null also deserializes to
        /// null. JSON that fails to deserialize yields an otherwise empty DTO with posture deny, so
        /// unreadable policy text blocks rather than allows.
        /// </summary>
        private static SecurityPolicyDto Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var dto = JsonSerializer.Deserialize<SecurityPolicyDto>(json, JsonOptions);
                if (dto == null) return null;
                if (!SecurityAction.IsValid(dto.Posture)) dto.Posture = "deny"; // fail-closed
                return dto;
            }
            catch
            {
                return new SecurityPolicyDto { Posture = "deny" }; // fail-closed
            }
        }

        // ──────────────────── Decisions ────────────────────

        public static string DecideTool(string toolId)
        {
            // A blank tool id cannot match any rule, so the posture is returned directly.
            // Otherwise Evaluate receives the posture as the result when no rule matches.
            var p = Policy;
            if (p == null) return "allow";
            if (string.IsNullOrWhiteSpace(toolId))
                return p.Posture;
            return SecurityRuleMatcher.Evaluate(ToRules(p.Tools), toolId, p.Posture);
        }

        public static string DecideCommand(string command)
        {
            var p = Policy;
            if (p == null) return "allow";
            if (string.IsNullOrWhiteSpace(command))
                return p.Posture;
            // Commands ids are rewritten through CommandPattern, while CustomCommands ids are only
            // trimmed. Both are evaluated together, with Commands first in the list.
            var merged = ToRules(p.Commands, expandCommands: true).Concat(ToRules(p.CustomCommands)).ToList();
            return SecurityRuleMatcher.Evaluate(merged, command, p.Posture);
        }

        public static string DecidePath(string path)
        {
            var p = Policy;
            if (p == null) return "allow";
            if (string.IsNullOrWhiteSpace(path))
                return p.Posture;

            // deny 路径优先
            var denyRules = ToRules(p.DeniedPatterns.Select(x => new SecurityRuleDto { Id = x, Action = "deny" }));
            // A non-null result from LastMatchPath counts as a match. Because deny rules are tried
            // first, a path matched by both a denied pattern and an allowed directory is denied.
            if (SecurityRuleMatcher.LastMatchPath(denyRules, path) != null) return "deny";

            var allowRules = ToRules(p.AllowedDirectories.Select(x => new SecurityRuleDto { Id = x, Action = "allow" }));
            if (SecurityRuleMatcher.LastMatchPath(allowRules, path) != null) return "allow";

            // 龙虾计划根目录是平台内置可写目录：用户即便把工作目录切到别处，计划/产出物也仍可落到这里
            if (TaskRunStore.IsUnderRoot(path)) return "allow";

            // Reached only when no path rule matched and the path lies outside TaskRunStore's
            // root. Under an allow posture, unlisted paths therefore pass.
            return p.Posture;
        }

        /// <summary>
        /// MCP 工具按策略中的 McpTools 规则判定；未命中时退回策略兜底姿态。
        /// </summary>
        public static string DecideMcpTool(string toolName)
        {
            var p = Policy;
            if (p == null) return "allow";
            if (string.IsNullOrWhiteSpace(toolName))
                return p.Posture;
            // Names are matched only against McpTools rules; Tools and Capabilities rules play no
            // part here.
            return SecurityRuleMatcher.Evaluate(ToRules(p.McpTools), toolName, p.Posture);
        }

        /// <summary>通用能力判定：能力组里的枚举项（技能/任务/批量/分享/会话）。</summary>
        public static string DecideCapability(string capabilityId)
        {
            var p = Policy;
            if (p == null) return "allow";
            if (string.IsNullOrWhiteSpace(capabilityId))
                return p.Posture;
            return SecurityRuleMatcher.Evaluate(ToRules(p.Capabilities), capabilityId, p.Posture);
        }

        /// <summary>本地工具（非 OpenCode 权限）按策略判定。</summary>
        public static string DecideLocalTool(string toolName)
        {
            // Unlike the other Decide* methods, a blank name returns allow even when a policy
            // exists.
            if (string.IsNullOrWhiteSpace(toolName)) return "allow";

            // 0) 升级 / 服务器版本发布 / 客户端在线升级：即便是企业授权能力开放操作，也必须先确认有该能力
            //    的策略又为放行。这一条必须排在「平台安全豁免」之前，否则 client_upgrade 等会被当成只读工具绕过判定。
            if (LocalToolCapability.TryGetValue(toolName, out var capability))
            {
                // Only a non-allow capability result ends evaluation. For example, client_upgrade
                // with its capability allowed still falls through to DecideMcpTool, because it is
                // neither a safe tool nor a permission-key tool. Under a deny posture it is
                // therefore still denied unless an McpTools rule allows it.
                var capDecision = DecideCapability(capability);
                if (capDecision != "allow") return capDecision;
            }

            // 1) 本地平台只读 / 人类交互工具：主视窗须能引导与确认（无能力管控的情形下）
            if (SafeLocalTools.Contains(toolName) && !HasMcpRule(toolName))
                return "allow";

            // 2) 策略中列出的 MCP 工具
            if (HasMcpRule(toolName))
                return DecideMcpTool(toolName);

            // 3) 本地工具 → OpenCode 权限键
            if (LocalToolPermissionKey.TryGetValue(toolName, out var key))
                return DecideTool(key);

            // Tools listed in none of the three tables are judged as MCP tools, by McpTools rules
            // and then the posture. An exact McpTools rule overrides the table mapping even for
            // mapped names: for example, such a rule for worker_claim_task takes priority over
            // DecideTool("task").
            return DecideMcpTool(toolName);
        }

        /// <summary>
        /// Counts only an McpTools rule whose Id equals the name, ignoring case. Pattern-shaped ids
        /// are not expanded here.
        /// </summary>
        private static bool HasMcpRule(string toolName)
        {
            var p = Policy;
            if (p == null) return false;
            return p.McpTools.Any(r => r != null && string.Equals(r.Id, toolName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Exact, case-sensitive comparisons. A decision of "ask" makes both IsAllow and IsDeny
        /// return false.
        /// </summary>
        public static bool IsAllow(string decision) => decision == "allow";
        public static bool IsDeny(string decision) => decision == "deny";

        /// <summary>
        /// watchdir 工作目录判定：deny 路径优先，其次允许目录（root-aware），
        /// 兜底按 Posture。与 <see cref="DecidePath"/> 同口径，但用于「用户当前会话工作目录」。
        /// </summary>
        public static bool IsWorkspaceAllowed(string dir)
        {
            var p = Policy;
            if (p == null) return true;            // 无策略 → 放行（与 Decide* 一致）
            // A blank directory is allowed before any existence or rule check.
            if (string.IsNullOrWhiteSpace(dir)) return true;

            // 用户口头绑定的目录若一度已被删除 / 移动：直接判不合规
            if (!SafeDirectoryExists(dir)) return false;

            // Only deny rejects here. An ask result moves on to the posture and root checks.
            if (IsDeny(DecidePath(dir))) return false;

            // Under an allow posture, any existing directory that no deny rule matched is
            // accepted.
            if (p.Posture == "allow") return true;

            // For any other posture, the directory must equal or sit under an AllowedDirectories
            // entry. DecidePath's allow for the TaskRunStore root does not count here unless that
            // root is listed.
            return MatchesAnyAllowedRoot(p, dir);
        }

        private static bool SafeDirectoryExists(string dir)
        {
            // Any exception is treated as the directory not existing, which rejects the workspace.
            try { return Directory.Exists(dir); }
            catch { return false; }
        }

        /// <summary>
        /// Both sides are full paths with trailing separators trimmed and compared ignoring case.
        /// The child test appends a separator, so root C:\work matches C:\work\a but not
        /// C:\workshop.
        /// </summary>
        private static bool MatchesAnyAllowedRoot(SecurityPolicyDto p, string dir)
        {
            var target = SafeFullPath(dir);
            if (target == null) return false;

            foreach (var allowed in p.AllowedDirectories ?? new List<string>())
            {
                var root = NormalizeRoot(allowed);
                if (root == null) continue;
                if (string.Equals(target, root, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (target.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string NormalizeRoot(string raw)
        {
            var x = (raw ?? "").Trim();
            if (x.Length == 0) return null;
            x = x.Replace('/', Path.DirectorySeparatorChar);
            while (x.EndsWith("*", StringComparison.Ordinal))
                x = x.Substring(0, x.Length - 1);
            while (x.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                x = x.Substring(0, x.Length - 1);
            if (x.Length == 0) return null;
            // Keeps the trimmed text when GetFullPath throws.
            return SafeFullPath(x) ?? x;
        }

        private static string SafeFullPath(string p)
        {
            // A drive root "C:\" trims to "C:". Matching still works because callers add the
            // separator back, so C:\x matches the root C:.
            try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); }
            catch { return null; }
        }

        /// <summary>
        /// Entries that are null or have blank ids are dropped, and an invalid action becomes deny.
        /// Rules whose pattern ends up empty are removed. Input order is kept.
        /// </summary>
        private static List<SecurityRule> ToRules(IEnumerable<SecurityRuleDto> dtos, bool expandCommands = false)
        {
            return (dtos ?? Enumerable.Empty<SecurityRuleDto>())
                .Where(d => d != null && !string.IsNullOrWhiteSpace(d.Id))
                .Select(d => new SecurityRule
                {
                    Pattern = expandCommands ? SecurityRuleMatcher.CommandPattern(d.Id) : d.Id.Trim(),
                    Action = SecurityAction.IsValid(d.Action) ? d.Action : "deny"
                })
                .Where(r => r.Pattern.Length > 0)
                .ToList();
        }

        // ──────────────────── OpenCode config 投影 ────────────────────

        /// <summary>
        /// 把企业安全策略写入即将发送的 OpenCode 配置：
        /// <list type="bullet">
        /// <item><c>permission</c>：各工具、外部目录与 bash 命令的判定。</item>
        /// <item><c>experimental.subagent_depth</c>：禁止子代理时置 0。</item>
        /// <item><c>experimental.policies</c>：按 <see cref="SecurityPolicyDto.AllowedProviders"/> 生成
        /// <c>provider.use</c> 规则：先拒绝全部供应商，再逐个放行允许的供应商。</item>
        /// <item><c>share</c>：禁止分享能力时关闭分享入口。</item>
        /// </list>
        /// 无有效策略时写入平台默认权限；<paramref name="autoAllowLocal"/> 时整体放行。
        /// </summary>
        public static void ApplyToConfig(JsonObject root, bool autoAllowLocal)
        {
            EnsureLoaded();
            var p = Policy;

            // 每次都重算，避免从策略切换回全允许后残留旧限制
            root.Remove("permission");
            root.Remove("share");
            RemoveExperimental(root, "subagent_depth");
            RemoveExperimental(root, "policies");

            // With no policy or a non-restrictive one, autoAllowLocal writes permission as the
            // bare string allow; otherwise the catalog defaults are written. Share and
            // experimental keys stay removed.
            if (p == null || SecurityPolicyBaseline.IsNonRestrictive(p))
            {
                // 无管控或「全允许」基线：本机开发时零确认，否则按目录默认动作
                root["permission"] = autoAllowLocal ? (JsonNode)"allow" : BuildDefaultPermissionObject();
                return;
            }

            var perm = BuildPermissionObject(p);
            if (perm.Count > 0)
                root["permission"] = perm;

            // Capabilities are judged by Capabilities rules and then the posture. For example, a
            // deny posture with no share or subagent rule disables sharing and sets subagent_depth
            // to 0. An ask result changes neither key.
            if (IsDeny(DecideCapability("share")))
                root["share"] = "disabled";

            if (IsDeny(DecideCapability("subagent")))
                SetExperimental(root, "subagent_depth", 0);

            // Null when no providers are listed, so an empty AllowedProviders leaves providers
            // unrestricted rather than denying all of them.
            var pol = BuildProviderPolicies(p);
            if (pol != null)
                SetExperimental(root, "policies", pol);
        }

        /// <summary>
        /// 将 <see cref="SecurityPolicyDto"/> 合成为 OpenCode 全量 <c>permission</c> JSON 对象。
        /// external_directory 与 bash 以 <c>posture</c> 作为 <c>"*"</c> 兜底。
        /// </summary>
        public static JsonObject BuildPermissionObject(SecurityPolicyDto p)
        {
            var obj = new JsonObject();

            // Trimmed and deduplicated ignoring case, keeping the first spelling of each entry.
            var denied = (p.DeniedPatterns ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // 各工具按策略判定（external_directory 另行处理）
            foreach (var group in SecurityActionCatalog.Tools)
            {
                if (string.Equals(group.Id, "external_directory", StringComparison.OrdinalIgnoreCase))
                    continue;
                // DecideTool reads the cached Policy rather than p, so tool actions agree with p
                // only when p is the cached policy, as it is in ApplyToConfig.
                var action = DecideTool(group.Id);
                obj[group.Id] = BuildToolEntry(group.Id, action, denied);
            }

            // external_directory：OpenCode 建议对象形式
            var ext = new JsonObject { { "*", p.Posture } };
            // Keys are written in the order: posture, allowed directories, TaskRunStore root, then
            // denied paths. Assigning an existing key replaces its value, so a path with the same
            // text that is both allowed and denied ends up as deny.
            foreach (var allowed in (p.AllowedDirectories ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
                ext[allowed] = "allow";
            // 龙虾计划根恒定放行：与 Decide* 的「允许目录 / 计划区」口径一致，watchdir 切走后仍可落计划
            ext[TaskRunStore.Root] = "allow";
            foreach (var d in denied)
                ext[d] = "deny";
            obj["external_directory"] = ext;

            // bash 命令模式（精确 → 前缀 *）
            var bfe = new JsonObject { { "*", p.Posture } };
            // CustomCommands are written after Commands, so when both produce the same pattern the
            // custom action wins.
            foreach (var c in (p.Commands ?? new List<SecurityRuleDto>()).Where(r => r != null && !string.IsNullOrWhiteSpace(r.Id)))
            {
                var pat = SecurityRuleMatcher.CommandPattern(c.Id);
                if (pat.Length == 0) continue;
                bfe[pat] = SecurityAction.IsValid(c.Action) ? c.Action : "deny";
            }
            foreach (var c in (p.CustomCommands ?? new List<SecurityRuleDto>()).Where(r => r != null && !string.IsNullOrWhiteSpace(r.Id)))
            {
                var pat = SecurityRuleMatcher.CommandPattern(c.Id);
                if (pat.Length == 0) continue;
                bfe[pat] = SecurityAction.IsValid(c.Action) ? c.Action : "deny";
            }

            // bash 顶层：有管控命令时给对象；否则退回工具开关
            var hasCmds = (p.Commands?.Count ?? 0) + (p.CustomCommands?.Count ?? 0) > 0;
            // Without command rules, bash gets a flat action from the Tools rules, with invalid
            // results mapped to deny.
            obj["bash"] = hasCmds ? (JsonNode)bfe : ResolveFlatAction(DecideTool("bash"));

            return obj;
        }

        private static JsonNode BuildToolEntry(string toolId, string action, List<string> deniedPaths)
        {
            // Catalog tools marked flat-only always get a plain string.
            if (SecurityActionCatalog.IsFlatOnly(toolId))
                return ResolveFlatAction(action);

            var pathSensitive = string.Equals(toolId, "read", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolId, "edit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolId, "glob", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolId, "grep", StringComparison.OrdinalIgnoreCase);

            // Path-sensitive tools get an object only when denied paths exist. For example, action
            // allow with denied C:\secret gives {"*":"allow","C:\secret":"deny"}.
            if (!(pathSensitive && deniedPaths.Count > 0))
                return ResolveFlatAction(action);

            var o = new JsonObject { { "*", action } };
            foreach (var d in deniedPaths)
                o[d] = "deny";
            return o;
        }

        private static JsonNode ResolveFlatAction(string action)
        {
            // Any action that SecurityAction.IsValid rejects becomes deny.
            return SecurityAction.IsValid(action) ? (JsonNode)action : "deny";
        }

        private static JsonObject BuildDefaultPermissionObject()
        {
            var obj = new JsonObject();
            foreach (var group in SecurityActionCatalog.Tools)
            {
                if (string.Equals(group.Id, "external_directory", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Each tool gets its catalog default, and external_directory is always set to ask.
                obj[group.Id] = ResolveFlatAction(group.DefaultAction);
            }
            obj["external_directory"] = "ask";
            return obj;
        }

        /// <summary>
        /// 把企业策略里的允许供应商映射为 OpenCode <c>experimental.policies</c> 的 provider.use
        /// 规则集：deny-all 兜底在前，后续 allow 供应商规则是例外。
        /// </summary>
        private static JsonArray BuildProviderPolicies(SecurityPolicyDto p)
        {
            var providers = (p.AllowedProviders ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Returning null leaves experimental.policies absent. For example, ["a","A"," b "]
            // becomes ["a","b"], which gives a deny-all rule plus allow rules for a and b.
            if (providers.Count == 0) return null;

            var arr = new JsonArray
            {
                new JsonObject { { "action", "provider.use" }, { "resource", "*" }, { "effect", "deny" } }
            };
            foreach (var prov in providers)
                arr.Add(new JsonObject { { "action", "provider.use" }, { "resource", prov }, { "effect", "allow" } });
            return arr;
        }

        private static void SetExperimental(JsonObject root, string key, JsonNode value)
        {
            // A non-object experimental value is replaced by a new object, so its previous content
            // is discarded.
            var exp = root["experimental"] as JsonObject;
            if (exp == null)
            {
                exp = new JsonObject();
                root["experimental"] = exp;
            }
            exp[key] = value;
        }

        private static void RemoveExperimental(JsonObject root, string key)
        {
            var exp = root["experimental"] as JsonObject;
            if (exp == null) return;
            exp.Remove(key);
            // 不给空壳 experimental: {} ，保持与上游「未设置」一致
            if (exp.Count == 0) root.Remove("experimental");
        }

        /// <summary>
        /// 供 UI 显示的策略摘要：兜底姿态、目录 / 路径 / 命令计数与版本。
        /// </summary>
        public static string DescribePolicy()
        {
            var p = Policy;
            if (p == null) return "未收到企业安全策略（按本地设置运行）。";
            // Any posture other than allow or ask is shown as deny.
            var posture = p.Posture == "allow" ? "允许" : p.Posture == "ask" ? "询问" : "拒绝";
            var cmds = p.Commands ?? new List<SecurityRuleDto>();
            int allowN = cmds.Count(c => c.Action == "allow");
            int askN = cmds.Count(c => c.Action == "ask");
            // Every CustomCommands entry is counted as denied whatever its Action. Commands
            // entries with other actions are not counted at all.
            int denyN = cmds.Count(c => c.Action == "deny") + (p.CustomCommands?.Count ?? 0);
            return $"兜底姿态：{posture} ｜ 允许目录 {p.AllowedDirectories?.Count ?? 0} ｜ 禁止路径 {p.DeniedPatterns?.Count ?? 0} ｜ "
                 + $"允许命令 {allowN} ｜ 需审批 {askN} ｜ 禁止命令 {denyN}"
                 + $" ｜ 策略版本 v{(string.IsNullOrEmpty(PolicyVersion) ? "?" : PolicyVersion)}"
                 + " ｜ 目录版本 2026.10.2";
        }
    }
}
