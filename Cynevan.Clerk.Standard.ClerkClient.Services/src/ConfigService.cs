/*
 * Keeps the client's preferences and session bookkeeping in static state. LoadSettings reads it
 * from settings.json, and almost every setter that changes something rewrites the whole file
 * through WriteSettings. Per-account task workspaces and MCP workspace grants live in an accounts
 * block that SwitchAccount selects. The same class writes the local agent's global config,
 * credentials file, MCP guard and server lists, instruction files and bundled skills. Later
 * patchers reread that config, change one section, reapply the permission policy and write it back
 * atomically. LoadSettings must run before any setter, because each write replaces the file with
 * the in-memory values, and only the concierge thread map is locked.
 */
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public static class ConfigService
    {
        /// <summary>
        /// Raised by SetCanUseTask only when the stored value actually changes. It fires after
        /// skills and instruction files have been resynced for the new value, so handlers see files
        /// that already match it.
        /// </summary>
        public static event Action? CanUseTaskChanged;

        // 任务工作台角色名
        public const string TaskRunnerRoleName = "TaskRunner";

        // 管理员角色名
        public const string AdminRoleName = "admin";

        // 当前指南版本
        public const string GuideVersion = "3";

        // 企微用户角色名
        public const string WecomUsersRoleName = "WecomUsers";

        /// <summary>
        /// Matches the file name GetInstructionPath writes under DataHome, so
        /// ReadManagedInstruction with this key returns the written task instruction.
        /// </summary>
        public const string ManagedPromptKey = "clerk-task-mcp.md";

        /// <summary>
        /// AccountKey falls back to this whenever no account has been switched in or the normalized
        /// name came out empty, so pre-login paths still resolve to a folder under accounts.
        /// </summary>
        private const string DefaultAccountKey = "_default";
        private const string ManagedInstructionFile = "clerk-task-mcp.md";
        /// <summary>
        /// These instruction names are used twice: as the template name under AppDir\Instructions
        /// and as the written file name under DataHome.
        /// </summary>
        private const string ShellSafetyInstructionFile = "shell-safety.md";
        private const string NetFetchInstructionFile = "net-fetch.md";
        private const string McpGuideInstructionFile = "mcp-guide.md";
        private const string MemoryGuideInstructionFile = "memory-guide.md";
        /// <summary>
        /// Memory file name under ConfigHome\opencode (see GetMemoryPath); MigrateInstructionFiles
        /// moves an older memory.md onto this name.
        /// </summary>
        private const string MemoryFile = "AGENTS.md";
        /// <summary>
        /// BuildInstruction replaces every occurrence of this token in the task template with the
        /// machine name before the file is written.
        /// </summary>
        private const string MachineNamePlaceholder = "__CLERK_MACHINE_NAME__";
        /// <summary>
        /// BuildModelConfig uses these two when a model reports a context size or output limit of 0
        /// or less.
        /// </summary>
        private const int DefaultContextWindow = 128000;
        private const int DefaultOutputLimit = 65536;

        /// <summary>
        /// When above 0, the "dify" provider's api points at the local proxy on this port instead
        /// of its configured base URL; PatchDifyPort sets it and patches an existing config.
        /// </summary>
        public static int DifyProxyPort { get; set; }
        /// <summary>
        /// BuildMcpConfig emits an mcp section only when this is above 0, and SwitchAccount
        /// rewrites the proxy config only then.
        /// </summary>
        public static int McpProxyPort { get; set; }
        public static int SseIdleSeconds { get; set; } = 120;

        // 任务域技能清单
        private static readonly string[] TaskSkillSlugs = new[] { "clerk-task-creation", "clerk-task-worker" };

        // 已下架并从用户机器回收的内建 skill：slug → 必须原样匹配的 SKILL.md 顶层 name。
        // 只删 slug+name 都对得上的目录；name 对不上（用户自建）的不会被删。
        private static readonly Dictionary<string, string> RetiredBuiltinSkills = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["browsercdpedge"] = "Edge 浏览器控制"
        };

        // 任务授权状态。null = 尚未拿到评估结果；true/false = 已拿到明确评估结果。
        public static bool? CanUseTask { get; private set; }

        /// <summary>
        /// Sets the task permission (null means not yet evaluated) and resyncs everything that
        /// depends on it: task skills are copied or deleted, and the task and shell-safety
        /// instruction files are rewritten. Setting the same value twice still resyncs the files
        /// but notifies only once.
        /// </summary>
        public static void SetCanUseTask(bool? value)
        {
            bool? previous = CanUseTask;
            // With bool? a change from null to false counts as a change, so the first definite
            // evaluation always raises the event.
            bool changed = previous != value;
            CanUseTask = value;
            // Order matters: EnsureBuiltinSkills and EnsureInstructionFile both read CanUseTask,
            // so they must run after the assignment above.
            EnsureBuiltinSkills();
            EnsureInstructionFile();
            EnsureShellSafetyInstructionFile();
            // Handlers run synchronously on the caller's thread before this method returns.
            if (changed) CanUseTaskChanged?.Invoke();
        }

        // 首次退出 tips 是否已弹过
        public static bool TrayTipShown { get; private set; }

        /// <summary>
        /// Paste modes default to "ask"; SaveSettings, SaveImagePasteMode and LoadSettings accept
        /// only their fixed value sets, so other text never reaches these properties.
        /// </summary>
        public static string RichPasteMode { get; private set; } = "ask";
        public static string ImagePasteMode { get; private set; } = "ask";
        /// <summary>
        /// Empty until SaveUpdateNotifiedVersion stores a version; null input there becomes empty
        /// text.
        /// </summary>
        public static string UpdateNotifiedVersion { get; private set; } = "";
        // 上一次运行的版本
        public static string LastRunVersion { get; private set; } = "";
        // 升级完成后待展示更新日志的起始版本；空 = 不是刚升级完
        public static string PendingChangelogFrom { get; private set; } = "";
        /// <summary>
        /// Filled by SaveGuideSeenVersion; an empty or null argument there stores a fixed default
        /// rather than clearing the value.
        /// </summary>
        public static string GuideSeenVersion { get; private set; } = "";
        /// <summary>
        /// Last login profile, restored by LoadSettings; SaveLastProfile ignores calls without a
        /// user name.
        /// </summary>
        public static string LastUsername { get; private set; } = "";
        public static string LastDisplayName { get; private set; } = "";
        /// <summary>
        /// Clamped to 0.25–5.0 both by SetChatZoom and when loaded from settings.json.
        /// </summary>
        public static double ChatZoom { get; private set; } = 1.0;

        public static void SaveLastProfile(string? username, string? displayName)
        {
            // An empty user name returns without touching either value, so a display name is never
            // saved on its own.
            if (string.IsNullOrEmpty(username))
                return;
            LastUsername = username!;
            // A null display name is stored as empty text so WriteSettings always writes a string.
            LastDisplayName = displayName ?? "";
            // Always writes, even when the same profile is saved again.
            WriteSettings();
        }

        // 会话当前的智能体模式："plan" = 规划，其余 = "build"。
        private static readonly Dictionary<string, string> SessionAgentModes = new Dictionary<string, string>(StringComparer.Ordinal);

        public static string GetAgentMode(string? sessionId)
        {
            // Sessions without a stored mode, and null or empty ids, report "build"; only an
            // explicit "plan" entry changes the answer.
            return !string.IsNullOrEmpty(sessionId) && SessionAgentModes.TryGetValue(sessionId, out string? m) ? m : "build";
        }

        public static void SetAgentMode(string? sessionId, string? mode)
        {
            if (string.IsNullOrEmpty(sessionId))
                return;
            // Any value other than exactly "plan", including null or "Plan" in another case, is
            // stored as "build".
            if (mode != "plan")
                mode = "build";
            // Skipping an unchanged mode avoids a full settings rewrite on every redundant call.
            if (SessionAgentModes.TryGetValue(sessionId, out string? existing) && existing == mode)
                return;
            // A "build" value is kept as an entry rather than removed, so this map shrinks only
            // through ForgetSession, a reload, or eviction in MarkSessionOpened.
            SessionAgentModes[sessionId] = mode;
            WriteSettings();
        }

        // 本机打开记录：有序集合 + 超过上限时淘汰最旧项。
        private static readonly HashSet<string> OpenedSessions = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Insertion order for OpenedSessions: the set answers membership and this list decides
        /// which id is oldest when the cap is exceeded. Every add and remove must touch both.
        /// </summary>
        private static readonly List<string> OpenedSessionOrder = new List<string>();

        /// <summary>
        /// Checks only the local record; ids are compared ordinally, so case matters.
        /// </summary>
        public static bool IsSessionOpened(string? id) =>
            !string.IsNullOrEmpty(id) && OpenedSessions.Contains(id);

        /// <summary>
        /// Records a session as opened on this machine and keeps at most 500 ids, evicting from the
        /// front of the order list.
        /// </summary>
        public static void MarkSessionOpened(string? id)
        {
            // Add returning false means the id is already recorded: nothing is reordered and
            // nothing is written, so reopening a session does not refresh its age.
            if (string.IsNullOrEmpty(id) || !OpenedSessions.Add(id))
                return;
            OpenedSessionOrder.Add(id);
            const int cap = 500;
            // Example: with 500 ids stored, adding a 501st evicts OpenedSessionOrder[0], drops
            // that id's agent mode as well, and leaves exactly 500.
            while (OpenedSessionOrder.Count > cap)
            {
                OpenedSessions.Remove(OpenedSessionOrder[0]);
                SessionAgentModes.Remove(OpenedSessionOrder[0]);
                // RemoveAt(0) runs last because the two lines above still read index 0.
                OpenedSessionOrder.RemoveAt(0);
            }
            // One settings write per newly opened id, after any eviction.
            WriteSettings();
        }

        /// <summary>批量标记已打开的会话。</summary>
        public static void MarkSessionsOpened(IEnumerable<string?> ids)
        {
            // Batch form of MarkSessionOpened: empty and already known ids are skipped, and one
            // write happens at the end only if something was added or evicted.
            bool changed = false;
            foreach (string? id in ids)
            {
                if (!string.IsNullOrEmpty(id) && OpenedSessions.Add(id))
                {
                    OpenedSessionOrder.Add(id);
                    changed = true;
                }
            }
            // Eviction runs once after the whole batch, so 600 new ids added to an empty store
            // leave only the last 500 of them, in the order given.
            const int cap = 500;
            while (OpenedSessionOrder.Count > cap)
            {
                OpenedSessions.Remove(OpenedSessionOrder[0]);
                OpenedSessionOrder.RemoveAt(0);
                changed = true;
            }
            if (changed)
                WriteSettings();
        }

        // ============================================================
        // 任务会话标记（永久，不淘汰）。
        // 本地集合 TaskSessions 持久化；服务端派生集合 ServerTaskSessions 不持久化。
        // ============================================================
        private static readonly HashSet<string> TaskSessions = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>任务会话插入序（持久化用）。</summary>
        private static readonly List<string> TaskSessionOrder = new List<string>();
        /// <summary>服务端派生的任务会话集合。非持久。</summary>
        private static readonly HashSet<string> ServerTaskSessions = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// True when the id is in the persisted local set or in the server-derived set; the server
        /// set is empty after a restart until SetServerTaskSessions runs again.
        /// </summary>
        public static bool IsTaskSession(string? id) =>
            !string.IsNullOrEmpty(id) && (TaskSessions.Contains(id) || ServerTaskSessions.Contains(id));

        /// <summary>替换服务端派生集合；空参仅清空。</summary>
        public static void SetServerTaskSessions(IEnumerable<string?>? ids)
        {
            // Clearing first makes this a full replacement: ids missing from the new list stop
            // counting as server task sessions.
            ServerTaskSessions.Clear();
            // Null only clears. Nothing is written here, because this set is never persisted.
            if (ids == null)
                return;
            // Empty ids are skipped and duplicates collapse in the set.
            foreach (string? id in ids)
                if (!string.IsNullOrEmpty(id))
                    ServerTaskSessions.Add(id);
        }

        /// <summary>
        /// Adds ids to the persisted task set. Unlike opened sessions there is no cap, so these
        /// records leave only through ForgetSession or a reload.
        /// </summary>
        public static void MarkTaskSessions(IEnumerable<string?>? ids)
        {
            if (ids == null)
                return;
            // One write per batch, and none when every id was empty or already known.
            bool changed = false;
            foreach (string? id in ids)
            {
                if (!string.IsNullOrEmpty(id) && TaskSessions.Add(id))
                {
                    TaskSessionOrder.Add(id);
                    changed = true;
                }
            }
            if (changed)
                WriteSettings();
        }

        public static void MarkTaskSession(string? id)
        {
            // An empty or already recorded id returns before any write.
            if (string.IsNullOrEmpty(id) || !TaskSessions.Add(id))
                return;
            TaskSessionOrder.Add(id);
            WriteSettings();
        }

        // ============================================================
        // 前台秘书（concierge）会话标记（永久，不淘汰），与任务会话同构。
        // ============================================================
        private static readonly HashSet<string> ConciergeSessions = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Insertion order used when writing conciergeSessions; kept in step with ConciergeSessions
        /// by every add and by ForgetSession.
        /// </summary>
        private static readonly List<string> ConciergeSessionOrder = new List<string>();
        /// <summary>服务端派生的秘书会话集合（非持久）。</summary>
        private static readonly HashSet<string> ServerConciergeSessions = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Same two-source rule as IsTaskSession: the local persisted set or the server-derived
        /// set.
        /// </summary>
        public static bool IsConciergeSession(string? id) =>
            !string.IsNullOrEmpty(id) && (ConciergeSessions.Contains(id) || ServerConciergeSessions.Contains(id));

        /// <summary>
        /// Same replacement rule as SetServerTaskSessions: cleared first, null only clears, empty
        /// ids dropped, nothing persisted.
        /// </summary>
        public static void SetServerConciergeSessions(IEnumerable<string?>? ids)
        {
            ServerConciergeSessions.Clear();
            if (ids == null)
                return;
            foreach (string? id in ids)
                if (!string.IsNullOrEmpty(id))
                    ServerConciergeSessions.Add(id);
        }

        /// <summary>本地秘书会话集合。</summary>
        public static IEnumerable<string> ConciergeSessionIds => ConciergeSessions;

        /// <summary>
        /// Batch add to the persisted concierge set, with one write and only when something new was
        /// added.
        /// </summary>
        public static void MarkConciergeSessions(IEnumerable<string?>? ids)
        {
            if (ids == null)
                return;
            bool changed = false;
            foreach (string? id in ids)
            {
                if (!string.IsNullOrEmpty(id) && ConciergeSessions.Add(id))
                {
                    ConciergeSessionOrder.Add(id);
                    changed = true;
                }
            }
            if (changed)
                WriteSettings();
        }

        public static void MarkConciergeSession(string? id)
        {
            // An empty or already recorded id returns before any write.
            if (string.IsNullOrEmpty(id) || !ConciergeSessions.Add(id))
                return;
            ConciergeSessionOrder.Add(id);
            WriteSettings();
        }

        /// <summary>插件消息缓存目录。</summary>
        public static string MessagesDir => Path.Combine(DataHome, "messages");

        // ============================================================
        // 插件消息会话按 kind 标记：键为消息类型，值为对应会话 ID。
        // ============================================================
        private static readonly Dictionary<string, string> MessageSessions = new Dictionary<string, string>(StringComparer.Ordinal);

        // 会话未读数
        private static readonly Dictionary<string, int> UnreadCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>读取某消息类型的会话 ID。</summary>
        public static string? GetMessageSession(string? kind)
        {
            // An empty kind and a kind with no stored session both give null.
            return !string.IsNullOrEmpty(kind) && MessageSessions.TryGetValue(kind, out string? id) ? id : null;
        }

        /// <summary>写入某消息类型的会话 ID；传空即清除。</summary>
        public static void SetMessageSession(string? kind, string? sessionId)
        {
            // A null or empty kind is ignored entirely.
            if (string.IsNullOrEmpty(kind))
                return;
            // An empty session id removes the mapping, and writes only when a mapping actually
            // existed.
            if (string.IsNullOrEmpty(sessionId))
            {
                if (MessageSessions.Remove(kind))
                    WriteSettings();
                return;
            }
            // Setting the same id again does nothing; a different id replaces the old one, so each
            // kind maps to at most one session.
            if (MessageSessions.TryGetValue(kind, out string? existing) && existing == sessionId)
                return;
            MessageSessions[kind] = sessionId!;
            WriteSettings();
        }

        /// <summary>是否为某插件消息类型的会话。</summary>
        public static bool IsMessageSession(string? id) =>
            !string.IsNullOrEmpty(id) && MessageSessions.ContainsValue(id);

        /// <summary>会话 ID 反查消息类型；非消息/无登记返空串。</summary>
        public static string GetMessageKind(string? id)
        {
            // Linear scan by value. If one session id is stored under several kinds, the first
            // kind met in dictionary enumeration order is returned; an empty result means no kind
            // holds it.
            if (string.IsNullOrEmpty(id))
                return "";
            foreach (KeyValuePair<string, string> kv in MessageSessions)
                if (kv.Value == id)
                    return kv.Key;
            return "";
        }

        /// <summary>旧行为插件消息会话的一次性清理是否跑过。</summary>
        public static bool MessageLegacySweepDone { get; private set; }

        /// <summary>
        /// One-way latch: once set it is persisted and this class never clears it; repeat calls
        /// return before writing.
        /// </summary>
        public static void SetMessageLegacySweepDone()
        {
            if (MessageLegacySweepDone)
                return;
            MessageLegacySweepDone = true;
            WriteSettings();
        }

        /// <summary>
        /// Snapshot copy of the kinds, so callers can change MessageSessions while iterating;
        /// MessageSessionIds below is the live value view instead.
        /// </summary>
        public static IEnumerable<string> MessageSessionKinds => MessageSessions.Keys.ToList();

        /// <summary>
        /// Persisted under the key messageShareSweepDone; LoadSettings only ever turns it on, and
        /// the setter is a one-way latch.
        /// </summary>
        public static bool SharePersonaSweepDone { get; private set; }

        public static void SetSharePersonaSweepDone()
        {
            if (SharePersonaSweepDone)
                return;
            SharePersonaSweepDone = true;
            WriteSettings();
        }

        public static int GetUnreadCount(string? id)
        {
            // Missing and empty ids read as 0, which matches the rule that counts of 0 are never
            // stored.
            return !string.IsNullOrEmpty(id) && UnreadCounts.TryGetValue(id, out int count) ? count : 0;
        }

        public static void SetUnreadCount(string? id, int count)
        {
            if (string.IsNullOrEmpty(id))
                return;
            // Counts of 0 or below remove the entry instead of storing it, so the map holds only
            // positive counts; LoadSettings keeps the same rule.
            if (count <= 0)
            {
                if (UnreadCounts.Remove(id))
                    WriteSettings();
                return;
            }
            // Unchanged count: return before writing.
            if (UnreadCounts.TryGetValue(id, out int existing) && existing == count)
                return;
            UnreadCounts[id] = count;
            WriteSettings();
        }

        public static void ClearUnreadCount(string? id)
        {
            // Delegates with 0, which removes the entry and writes only if one existed.
            SetUnreadCount(id, 0);
        }

        /// <summary>
        /// Live view of MessageSessions values; enumerating it while a set or forget call changes
        /// the map throws.
        /// </summary>
        public static IEnumerable<string> MessageSessionIds => MessageSessions.Values;

        // ============================================================
        // 权限白名单：某(工具类型,目录)命中即直接允许。
        // 类型精确匹配（"*" = 任意）+ 目录路径前缀匹配（忽略大小写）。
        // ============================================================
        private static readonly List<PermissionRule> PermissionWhitelist = new List<PermissionRule>();

        // 全局用户偏好（外观）。
        public static string Theme { get; private set; } = "system";
        /// <summary>
        /// Appearance defaults stay in effect when settings.json lacks the key or holds a value
        /// outside the accepted set.
        /// </summary>
        public static string FontSize { get; private set; } = "medium";

        // 会话当前的模型（per-session）
        private static readonly Dictionary<string, string> SessionModels = new Dictionary<string, string>(StringComparer.Ordinal);

        // 会话标题手动覆盖
        private static readonly Dictionary<string, string> SessionTitles = new Dictionary<string, string>(StringComparer.Ordinal);

        // 置顶：HashSet 做去重判定，List 保插入序。
        private static readonly HashSet<string> PinnedSessions = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Order list for PinnedSessions; every add and remove must touch both, and WriteSettings
        /// writes pinnedSessions from this list.
        /// </summary>
        private static readonly List<string> PinnedOrder = new List<string>();

        // 归档：与置顶完全对称。
        private static readonly HashSet<string> ArchivedSessions = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Order list for ArchivedSessions, kept in step with it the same way as PinnedOrder.
        /// </summary>
        private static readonly List<string> ArchivedOrder = new List<string>();

        // 工作区 → 末会话；key = 归一化工作区路径（NormalizeWorkspacePath）。
        private static readonly Dictionary<string, string> LastSessionByWorkspace = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // 隐私条款同意状态：键 → 已同意的条款版本号。
        private static readonly Dictionary<string, int> PrivacyConsent = new Dictionary<string, int>();

        // 静态共享 options
        private static readonly JsonSerializerOptions JsonWriteOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver()
        };

        // 远程桌面 / worker 设置
        public static string WorkerToken { get; private set; } = "";
        /// <summary>
        /// Saved together with WorkerToken by SaveWorkerToken; loaded only when the stored text
        /// parses as a Guid, and written back as empty text when null.
        /// </summary>
        public static Guid? WorkerId { get; private set; }
        /// <summary>
        /// Defaults to true; LoadSettings overrides it only when the key holds a boolean.
        /// </summary>
        public static bool WorkerEnabled { get; private set; } = true;

        /// <summary>
        /// The remote setters below share one pattern: return when the value is unchanged,
        /// otherwise assign and rewrite settings.
        /// </summary>
        public static void SetWorkerEnabled(bool value)
        {
            if (WorkerEnabled == value) return;
            WorkerEnabled = value;
            WriteSettings();
        }

        /// <summary>
        /// Defaults to false and, unlike the remote desktop flags, is not reset by
        /// ApplyRemoteDesktopV2Defaults.
        /// </summary>
        public static bool AllowRemoteControl { get; private set; }

        public static void SetAllowRemoteControl(bool value)
        {
            if (AllowRemoteControl == value) return;
            AllowRemoteControl = value;
            WriteSettings();
        }

        public static bool AllowRemoteDesktop { get; private set; }

        public static void SetAllowRemoteDesktop(bool value)
        {
            if (AllowRemoteDesktop == value) return;
            AllowRemoteDesktop = value;
            WriteSettings();
        }

        public static bool RemoteDesktopUnattended { get; private set; }

        public static void SetRemoteDesktopUnattended(bool value)
        {
            if (RemoteDesktopUnattended == value) return;
            RemoteDesktopUnattended = value;
            WriteSettings();
        }

        /// <summary>
        /// Defaults to false; cleared once by ApplyRemoteDesktopV2Defaults and otherwise changed
        /// only by SetAllowLockedUnlock or a reload.
        /// </summary>
        public static bool AllowLockedUnlock { get; private set; }

        // 一次性门闩：只应用一次 V2 默认值，之后用户自行调整不再被覆盖。
        public static bool RemoteDesktopV2DefaultsApplied { get; private set; }

        /// <summary>
        /// Runs once per settings file. The latch is written in the same WriteSettings call as the
        /// three flags, so a later load sees the latch and keeps whatever the user set afterwards.
        /// </summary>
        public static void ApplyRemoteDesktopV2Defaults()
        {
            if (RemoteDesktopV2DefaultsApplied) return;
            // 默认全关，由管理员显式开启。
            RemoteDesktopV2DefaultsApplied = true;
            // Forces remote desktop, locked unlock and unattended mode off even if they were on
            // before.
            AllowRemoteDesktop = false;
            AllowLockedUnlock = false;
            RemoteDesktopUnattended = false;
            WriteSettings();
        }

        public static void SetAllowLockedUnlock(bool value)
        {
            if (AllowLockedUnlock == value) return;
            AllowLockedUnlock = value;
            WriteSettings();
        }

        // 远程解锁密码（经 SecretProtector 加密后 Base64 存储），键 = accountKey|machine。
        private static readonly Dictionary<string, string> RdUnlockSecrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the lookup key for a machine's unlock secret, scoped to the current account.
        /// Example: AccountKey "_default" and machine " PC-01 " give "_default|PC-01". A blank
        /// machine gives an empty key, which every caller treats as "do nothing"; lookups ignore
        /// case, so "pc-01" finds the same entry.
        /// </summary>
        private static string RdUnlockSecretKey(string? machine)
        {
            string m = (machine ?? "").Trim();
            return m.Length == 0 ? "" : AccountKey + "|" + m;
        }

        public static bool HasRdUnlockSecret(string? machine)
        {
            // Only checks that an encrypted entry exists; it does not try to decrypt it.
            string key = RdUnlockSecretKey(machine);
            return key.Length > 0 && RdUnlockSecrets.ContainsKey(key);
        }

        public static string? GetRdUnlockSecret(string? machine)
        {
            string key = RdUnlockSecretKey(machine);
            // A blank key, a missing entry or empty stored text all return null before any
            // decryption.
            if (key.Length == 0 || !RdUnlockSecrets.TryGetValue(key, out string? enc) || string.IsNullOrEmpty(enc))
                return null;
            try
            {
                var protector = ClerkServices.SecretProtector;
                // Reverses the storing steps: decode Base64, unprotect, then read the bytes as
                // UTF-8. With no registered SecretProtector the result is null.
                return protector == null ? null : System.Text.Encoding.UTF8.GetString(protector.Unprotect(Convert.FromBase64String(enc)));
            }
            catch (Exception ex)
            {
                // Bad Base64 or a failed unprotect is logged with its message and reported as
                // null, so callers cannot tell a corrupt entry from a missing one.
                LogService.Warn("[Config] rd unlock secret decrypt failed: " + ex.Message);
                return null;
            }
        }

        public static void SetRdUnlockSecret(string? machine, string? password)
        {
            string key = RdUnlockSecretKey(machine);
            if (key.Length == 0) return;
            // An empty password means remove, routed through ClearRdUnlockSecret so its
            // write-only-if-removed rule applies.
            if (string.IsNullOrEmpty(password))
            {
                ClearRdUnlockSecret(machine);
                return;
            }
            try
            {
                var protector = ClerkServices.SecretProtector;
                // With no protector nothing is stored and nothing is logged; the call returns
                // quietly.
                if (protector == null) return;
                // The UTF-8 bytes are protected and Base64-encoded so the value fits in a JSON
                // string; settings are written only after encryption succeeded.
                RdUnlockSecrets[key] = Convert.ToBase64String(protector.Protect(System.Text.Encoding.UTF8.GetBytes(password)));
                WriteSettings();
            }
            catch (Exception ex)
            {
                // Encryption errors are logged and leave the earlier entry, if any, unchanged.
                LogService.Warn("[Config] rd unlock secret encrypt failed: " + ex.Message);
            }
        }

        public static void ClearRdUnlockSecret(string? machine)
        {
            string key = RdUnlockSecretKey(machine);
            // Writes only when an entry was actually removed.
            if (key.Length == 0 || !RdUnlockSecrets.Remove(key)) return;
            WriteSettings();
        }

        // 远程桌面清晰度档（0 流畅 / 1 平衡默认 / 2 清晰）
        public static int RemoteDesktopProfile { get; private set; } = 1;

        public static void SetRemoteDesktopProfile(int value)
        {
            // Out-of-range values fall back to 1 instead of being clamped: 5 and -1 both become 1,
            // not 2 or 0.
            if (value < 0 || value > 2) value = 1;
            if (RemoteDesktopProfile == value) return;
            RemoteDesktopProfile = value;
            WriteSettings();
        }

        public static void SaveWorkerToken(string? token, Guid? workerId)
        {
            // Always writes, even when the same token and id are saved again; a null token is
            // stored as empty text.
            WorkerToken = token ?? "";
            WorkerId = workerId;
            WriteSettings();
        }

        public static void SaveSettings(string? richPasteMode)
        {
            // Sets only the rich paste mode. Unknown values, null and differently cased text
            // become "ask"; unlike most setters this writes even when nothing changed.
            if (richPasteMode != "ask" && richPasteMode != "formatted" && richPasteMode != "plain")
                richPasteMode = "ask";

            RichPasteMode = richPasteMode;

            WriteSettings();
        }

        /// <summary>
        /// Same rule as SaveSettings, with "image" as an extra accepted mode; always writes.
        /// </summary>
        public static void SaveImagePasteMode(string? imagePasteMode)
        {
            // 四模式：image / formatted / plain / ask。
            if (imagePasteMode != "ask" && imagePasteMode != "image" && imagePasteMode != "formatted" && imagePasteMode != "plain")
                imagePasteMode = "ask";

            ImagePasteMode = imagePasteMode;

            WriteSettings();
        }

        public static void SaveTrayTipShown(bool shown)
        {
            // Always writes, whatever the previous value.
            TrayTipShown = shown;
            WriteSettings();
        }

        /// <summary>
        /// Null is stored as empty text; always writes.
        /// </summary>
        public static void SaveUpdateNotifiedVersion(string? version)
        {
            UpdateNotifiedVersion = version ?? "";
            WriteSettings();
        }

        public static void SaveLastRunVersion(string? version)
        {
            // Null becomes empty; writing only on change means calling this on every start costs
            // nothing after the first run of a version.
            string v = version ?? "";
            if (LastRunVersion == v)
                return;
            LastRunVersion = v;
            WriteSettings();
        }

        /// <summary>记录待展示更新日志的起始版本；为空表示不是刚升级完。</summary>
        public static void SavePendingChangelogFrom(string? from)
        {
            // Null is stored as empty, which is the "not just upgraded" state; unchanged values
            // skip the write.
            string v = from ?? "";
            if (PendingChangelogFrom == v)
                return;
            PendingChangelogFrom = v;
            WriteSettings();
        }

        /// <summary>
        /// A null or empty argument records the fixed default version, so this method cannot clear
        /// the value. Always writes.
        /// </summary>
        public static void SaveGuideSeenVersion(string? version = null)
        {
            // 默认记录当前指南版本
            GuideSeenVersion = string.IsNullOrEmpty(version) ? "3" : version;
            WriteSettings();
        }

        // ============================================================
        // 本机存储管理
        // ============================================================

        /// <summary>上次 VACUUM 时间（null = 从未 VACUUM）。</summary>
        public static DateTime? StorageLastVacuumAt { get; private set; }

        /// <summary>上次 VACUUM 回收的字节数。</summary>
        public static long StorageLastVacuumFreed { get; private set; }

        /// <summary>记录一次 VACUUM 结果。</summary>
        public static void SetStorageLastVacuum(DateTime when, long freedBytes)
        {
            // Written as round-trip text and reparsed with DateTime.TryParse on load; the freed
            // byte count is stored as given, without a range check.
            StorageLastVacuumAt = when;
            StorageLastVacuumFreed = freedBytes;
            WriteSettings();
        }

        /// <summary>自动清理周期（天，0=关闭，上限 30）。</summary>
        public static int StorageAutoCleanDays { get; private set; } = 3;

        /// <summary>上次自动清理日期（yyyy-MM-dd；空=从未执行）。</summary>
        public static string StorageLastAutoCleanDate { get; private set; } = "";

        public static void SetStorageAutoCleanDays(int days)
        {
            // Clamps to 0..30 before comparing: -3 becomes 0 (off) and 45 becomes 30. LoadSettings
            // applies the same clamp.
            days = Math.Max(0, Math.Min(30, days));
            if (StorageAutoCleanDays == days) return;
            StorageAutoCleanDays = days;
            WriteSettings();
        }

        public static void SetStorageLastAutoClean(DateTime when)
        {
            // Only the calendar date of when is kept, in whatever time kind the caller passed; two
            // calls on the same date write once.
            string v = when.ToString("yyyy-MM-dd");
            if (StorageLastAutoCleanDate == v) return;
            StorageLastAutoCleanDate = v;
            WriteSettings();
        }

        public static string AppDir
        {
            get
            {
                // Directory of the running executable, taken from the main module's path; falls
                // back to the app domain base directory when the path is unavailable or has no
                // directory part.
                string processPath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                string? directory = !string.IsNullOrEmpty(processPath) ? Path.GetDirectoryName(processPath) : null;
                return string.IsNullOrEmpty(directory) ? AppDomain.CurrentDomain.BaseDirectory : directory!;
            }
        }

        // 测试模式（环境变量 CLERK_TEST_MODE=1）
        public static bool TestMode =>
            string.Equals(Environment.GetEnvironmentVariable("CLERK_TEST_MODE"), "1", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// With CLERK_TEST_MODE set to 1 the machine name gets a ".test" suffix; BuildInstruction
        /// uses the plain machine name instead.
        /// </summary>
        public static string ReportMachineName =>
            TestMode ? Environment.MachineName + ".test" : Environment.MachineName;

        /// <summary>
        /// Root, config and data folders come from the registered AppPaths service; every file path
        /// in this class is built from these, AppDir or the user profile.
        /// </summary>
        public static string HomeDir => ClerkServices.AppPaths.RootDir;

        public static string ConfigHome => ClerkServices.AppPaths.ConfigDir;

        public static string DataHome => ClerkServices.AppPaths.DataDir;

        // ============================================================
        // 账号隔离：登录时按账号切子目录，并按账号块存任务工作区与 MCP 授权。
        // ============================================================

        private static string _accountKey = "";

        // 已切入账号域：WriteSettings 按当前账号重建账号块
        private static bool _accountScoped;

        /// <summary>
        /// The normalized account name, or "_default" before any switch or when the name normalized
        /// to empty. It selects the account folder, the accounts block in settings.json and the
        /// unlock-secret key prefix.
        /// </summary>
        public static string AccountKey => string.IsNullOrEmpty(_accountKey) ? DefaultAccountKey : _accountKey;

        /// <summary>
        /// ConfigHome\accounts\&lt;AccountKey&gt;; this class touches the four text files below
        /// only through the one-time legacy copy in LoadAccountScopedSettings.
        /// </summary>
        public static string AccountConfigDir => Path.Combine(ConfigHome, "accounts", AccountKey);

        public static string LastWorkspaceFile => Path.Combine(AccountConfigDir, "lastdir.txt");

        public static string WorkspaceHistoryFile => Path.Combine(AccountConfigDir, "workspaces.txt");

        public static string DefaultWorkspaceFile => Path.Combine(AccountConfigDir, "default-workspace.txt");

        public static string LastModelFile => Path.Combine(AccountConfigDir, "lastmodel.txt");

        // 仅保留字母数字与 -_.@，其余替换为 '_'
        public static string NormalizeAccountKey(string? userName)
        {
            // Trims, then replaces every character that is not a letter, digit, '-', '_', '.' or
            // '@' with '_'. Example: " dev team/01 " becomes "dev_team_01". char.IsLetterOrDigit
            // also accepts non-ASCII letters, so such names pass through. Null or blank input
            // gives empty text, which AccountKey maps to "_default".
            string raw = (userName ?? "").Trim();
            if (raw.Length == 0)
                return "";
            var sb = new System.Text.StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == '@')
                    sb.Append(c);
                else
                    sb.Append('_');
            }
            return sb.ToString();
        }

        // 切换账号：重载账号域设置，并重写 MCP 授权相关配置。账号未变返回 false。
        public static bool SwitchAccount(string? userName)
        {
            // Compared with the raw field, not AccountKey, so the first switch to any non-empty
            // name counts as a change, while switching to an empty name before any login returns
            // false without loading anything.
            string normalized = NormalizeAccountKey(userName);
            if (string.Equals(normalized, _accountKey, StringComparison.Ordinal))
                return false;
            _accountKey = normalized;
            // From here on WriteSettings rebuilds this account's block from memory instead of
            // carrying the file's stored blocks through; the flag is never reset.
            _accountScoped = true;
            try
            {
                // Always passes true; whether the legacy import really runs is decided inside by
                // checking that no account folder exists yet.
                LoadAccountScopedSettings(firstLoginAfterUpgrade: true);
            }
            catch (Exception ex)
            {
                // A load failure is logged but the switch still counts: the key stays changed and
                // the guard and proxy configs below are rewritten from whatever state was loaded.
                LogService.Error("[Config] SwitchAccount failed: " + ex);
            }
            // mcp-guard.json 含账号维度的授权，切换账号后必须重写。
            WriteMcpGuardConfig();
            // The proxy config is rewritten only while the MCP proxy is running, because
            // BuildMcpConfig produces nothing without a port.
            if (McpProxyPort > 0)
                SetMcpProxy();
            // true tells the caller that the account changed and account-scoped state was
            // reloaded.
            return true;
        }

        // 是否已存在任意账号目录
        public static bool HasAnyAccountDir()
        {
            try
            {
                string root = Path.Combine(ConfigHome, "accounts");
                // Any subfolder of ConfigHome\accounts counts, whichever account it belongs to; an
                // access error reads as false, which lets the legacy import run.
                return Directory.Exists(root) && Directory.GetDirectories(root).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        // 仅当目标缺失且源存在时复制（旧根配置文件 → 账号目录）
        private static void CopyLegacyFileIfMissing(string from, string to)
        {
            try
            {
                // Never overwrites: an existing target or a missing source returns at once, and
                // File.Copy is also told not to overwrite in case the target appears in between.
                // All errors are swallowed.
                if (File.Exists(to) || !File.Exists(from))
                    return;
                string? dir = Path.GetDirectoryName(to);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.Copy(from, to, overwrite: false);
            }
            catch { }
        }

        private static void LoadAccountScopedSettings(bool firstLoginAfterUpgrade)
        {
            // The previous account's workspaces and grants are cleared first, so a missing or
            // unreadable file leaves the new account empty rather than inheriting them.
            TaskWorkspaces.Clear();
            McpWorkspaceGrants.Clear();

            // 一次性迁移：首次登录且无任何账号目录时，把根目录旧文件复制为当前账号的初始值。
            bool firstRun = firstLoginAfterUpgrade && !HasAnyAccountDir();
            // firstRun needs both a login-triggered call and no account folder at all; once any
            // account folder exists, no later account receives the root-level values.
            if (firstRun)
            {
                // The old per-user text files in ConfigHome become this account's copies; files
                // already in the account folder are kept.
                CopyLegacyFileIfMissing(Path.Combine(ConfigHome, "lastdir.txt"), LastWorkspaceFile);
                CopyLegacyFileIfMissing(Path.Combine(ConfigHome, "default-workspace.txt"), DefaultWorkspaceFile);
                CopyLegacyFileIfMissing(Path.Combine(ConfigHome, "lastmodel.txt"), LastModelFile);
            }

            // 读集中 settings.json 的账号块。
            JsonObject? root = ReadSettingsRoot();
            // Any missing level (no file, no accounts object, no block for this key) leaves node
            // null, which yields empty collections below.
            JsonObject? accounts = root?["accounts"] as JsonObject;
            JsonObject? node = accounts?[AccountKey] as JsonObject;

            // 首次迁移且当前账号块缺失时，用根级旧值建立账号块并落盘。
            if (firstRun && node == null && root != null)
            {
                // Builds the block from the root-level legacy keys and writes the whole file
                // straight away, so the import is on disk even if no setter writes settings
                // afterwards.
                node = ImportLegacyAccountNode(root);
                if (accounts == null)
                {
                    // Creates the accounts object when the legacy file had none.
                    accounts = new JsonObject();
                    root["accounts"] = accounts;
                }
                accounts[AccountKey] = node;
                try
                {
                    // Write failures are ignored; the imported node is still used in memory below.
                    WriteAllTextAtomic(GetSettingsPath(), root.ToJsonString(JsonWriteOptions));
                }
                catch { }
            }

            // 本账号任务工作区
            JsonArray? twArr = node?["taskWorkspaces"] as JsonArray;
            if (twArr != null)
            {
                foreach (JsonNode? item in twArr)
                {
                    // Entries are normalized with the same steps as AddTaskWorkspace and
                    // deduplicated ignoring case, so two spellings of one folder load once. A
                    // non-string entry throws out of this method, and SwitchAccount logs it.
                    string path = NormalizeTaskWorkspace(item?.GetValue<string>());
                    if (path.Length > 0 && !TaskWorkspaces.Any(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase)))
                        TaskWorkspaces.Add(path);
                }
            }

            // 本账号 MCP 工作区授权：key = 归一化工作区路径，value = 授权的 MCP 名列表。
            JsonObject? mgObj = node?["mcpWorkspaceGrants"] as JsonObject;
            if (mgObj != null)
            {
                foreach (var kv in mgObj)
                {
                    // Grant keys are normalized again on load, so they match lookups made through
                    // GetMcpGrantsFor.
                    string key = NormalizeWorkspacePath(kv.Key);
                    if (key.Length == 0)
                        continue;
                    // Values that are not arrays are skipped without error.
                    if (kv.Value is JsonArray arr)
                    {
                        var list = new List<string>();
                        foreach (JsonNode? it in arr)
                        {
                            // Names are trimmed and deduplicated ignoring case; the first spelling
                            // met is the one kept.
                            string n = (it?.GetValue<string>() ?? "").Trim();
                            if (n.Length > 0 && !list.Contains(n, StringComparer.OrdinalIgnoreCase))
                                list.Add(n);
                        }
                        // A workspace left with no names is not stored, matching
                        // SetMcpWorkspaceGrants, which removes the key for an empty list.
                        if (list.Count > 0)
                            McpWorkspaceGrants[key] = list;
                    }
                }
            }
        }

        // 读集中 settings.json 根对象（不存在 / 解析失败返 null）
        private static JsonObject? ReadSettingsRoot()
        {
            // Returns null for a missing file, unreadable text, invalid JSON or a top level that
            // is not an object; callers treat all of these as "no stored settings".
            try
            {
                string path = GetSettingsPath();
                if (!File.Exists(path))
                    return null;
                return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            }
            catch
            {
                return null;
            }
        }

        // 把根级旧 taskWorkspaces / mcpWorkspaceGrants 聚合为账号节点
        private static JsonObject ImportLegacyAccountNode(JsonObject root)
        {
            // Builds an account block from the root-level taskWorkspaces and mcpWorkspaceGrants of
            // an older settings file; both keys are always present in the result, even when the
            // root had neither.
            var node = new JsonObject();

            // taskWorkspaces：归一化后去重
            var seen = new List<string>();
            JsonArray? twArr = root["taskWorkspaces"] as JsonArray;
            if (twArr != null)
            {
                foreach (JsonNode? item in twArr)
                {
                    string path = NormalizeTaskWorkspace(item?.GetValue<string>());
                    // Example: a path with a trailing separator and the same path in another case
                    // normalize to strings equal ignoring case, so only the first is kept.
                    if (path.Length > 0 && !seen.Contains(path, StringComparer.OrdinalIgnoreCase))
                        seen.Add(path);
                }
            }
            var twOut = new JsonArray();
            foreach (string p in seen)
                twOut.Add(p);
            node["taskWorkspaces"] = twOut;

            // mcpWorkspaceGrants：透传（key 归一化，value 不变）
            var mgOut = new JsonObject();
            JsonObject? mgObj = root["mcpWorkspaceGrants"] as JsonObject;
            if (mgObj != null)
            {
                foreach (var kv in mgObj)
                {
                    // Unlike the workspace list, grant values are copied without trimming or
                    // deduplication; LoadAccountScopedSettings cleans them when it reads the block
                    // back.
                    string key = NormalizeWorkspacePath(kv.Key);
                    if (key.Length == 0)
                        continue;
                    // DeepClone is required because a JsonNode can have only one parent; attaching
                    // the original would throw.
                    mgOut[key] = kv.Value?.DeepClone();
                }
            }
            node["mcpWorkspaceGrants"] = mgOut;

            return node;
        }

        private static string TryReadTextFile(string path)
        {
            // A missing file and any read error both give empty text.
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
            catch
            {
                return "";
            }
        }

        // OpenCode 的 Provider 凭证文件
        public static string GetAuthPath()
        {
            // Credentials file, a JSON object keyed by provider id, read and written by
            // LoadAuthKeys, SaveAuthKey, DeleteAuthKey, GetDifyBaseUrl and ApplyRemoteConfigs.
            return Path.Combine(DataHome, "opencode", "auth.json");
        }

        // ============================================================
        // 一次性旧版本数据迁移：ConfigHome 与 DataHome 都不存在时，
        // 找最近活跃的旧数据目录全量拷入 HomeDir。
        // ============================================================
        public static void EnsureMigrated()
        {
            try
            {
                // Runs only on a machine with neither ConfigHome nor DataHome, so it can be called
                // on every start; once either exists it returns at once.
                if (Directory.Exists(ConfigHome) || Directory.Exists(DataHome))
                    return;

                // No legacy folder found means a fresh install, and nothing is created.
                string? legacy = FindLegacyDataDir();
                if (string.IsNullOrEmpty(legacy))
                    return;

                Directory.CreateDirectory(HomeDir);
                // Copies the whole legacy tree, overwriting files of the same name; any error
                // stops the copy without a message.
                CopyDirectory(legacy!, HomeDir);
            }
            catch { }
        }

        // 候选：AppDir\.clerk，以及 LocalAppData\Apps\2.0 下所有 .clerk 目录；取最近活跃者。
        private static string? FindLegacyDataDir()
        {
            string? best = null;
            DateTime bestTime = DateTime.MinValue;

            // The folder beside the executable counts only if it holds a data or config subfolder;
            // otherwise bestTime stays at MinValue and any folder found below wins.
            string grand = Path.Combine(AppDir, ".clerk");
            if (Directory.Exists(Path.Combine(grand, "data")) || Directory.Exists(Path.Combine(grand, "config")))
            {
                best = grand;
                bestTime = LegacyTime(grand);
            }

            try
            {
                string apps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
                if (Directory.Exists(apps))
                {
                    // Every folder named .clerk at any depth counts, without the data/config check
                    // applied above.
                    foreach (string dir in Directory.GetDirectories(apps, ".clerk", SearchOption.AllDirectories))
                    {
                        DateTime t = LegacyTime(dir);
                        // Strictly later wins, so on equal times the earlier candidate is kept.
                        if (t > bestTime)
                        {
                            bestTime = t;
                            best = dir;
                        }
                    }
                }
            }
            catch { }

            // null when no candidate qualified.
            return best;
        }

        // 最后活跃时间（数据库 mtime 优先，退化为目录 mtime）
        private static DateTime LegacyTime(string clerkDir)
        {
            // Prefers the database file's last write time as the measure of recent use, and falls
            // back to the folder's own time when the file is missing or unreadable.
            string db = Path.Combine(clerkDir, "data", "opencode", "opencode-dev.db");
            try
            {
                if (File.Exists(db))
                    return File.GetLastWriteTime(db);
            }
            catch { }
            // This call is outside the try, so an error here reaches the caller.
            return Directory.GetLastWriteTime(clerkDir);
        }

        private static void CopyDirectory(string source, string target)
        {
            // Recursive copy: files of the same name are overwritten and extra files already in
            // the target are left alone.
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
            foreach (string dir in Directory.GetDirectories(source))
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
        }

        private static void WriteAllTextAtomic(string path, string content)
        {
            // Writes to a uniquely named temp file beside the target and then swaps it in, so in
            // the normal path a reader never sees a half-written file.
            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // The random suffix keeps two writers of the same file from sharing one temp file.
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            // If this first write throws, the exception leaves the method; callers either catch it
            // or let it propagate.
            File.WriteAllText(temp, content);
            try
            {
                // File.Replace needs an existing target, so a first write uses File.Move instead.
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            }
            catch
            {
                // Fallback when the swap fails: copy over the target, then delete the temp file,
                // each step ignoring its own errors.
                try { File.Copy(temp, path, overwrite: true); } catch { }
                try { File.Delete(temp); } catch { }
            }
        }

        // ============================================================
        // Provider 凭证（auth.json）
        // ============================================================
        public static Dictionary<string, string> LoadAuthKeys()
        {
            // Returns provider id to API key; entries without a non-empty "key" string are
            // skipped, and a missing file gives an empty map.
            var keys = new Dictionary<string, string>();
            string path = GetAuthPath();
            if (!File.Exists(path))
                return keys;

            try
            {
                var doc = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                if (doc != null)
                {
                    foreach (var kv in doc)
                    {
                        // A "key" that is not a string throws, and the catch then returns the keys
                        // gathered before that entry.
                        string? apiKey = kv.Value?["key"]?.GetValue<string>();
                        if (!string.IsNullOrEmpty(apiKey))
                            keys[kv.Key] = apiKey!;
                    }
                }
            }
            catch { /* 解析失败则视为无凭证 */ }

            return keys;
        }

        // 写入单个 provider 凭证（覆盖该键）
        public static void SaveAuthKey(string providerId, string apiKey, string? baseUrl = null)
        {
            // Read-modify-write of the credentials file: other providers are kept and this
            // provider's entry is replaced entirely.
            string path = GetAuthPath();
            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            JsonObject doc;
            if (File.Exists(path))
            {
                try
                {
                    // A non-object or unparsable file is replaced with a fresh object, so in that
                    // case only this entry remains after the write.
                    doc = (JsonNode.Parse(File.ReadAllText(path)) as JsonObject) ?? new JsonObject();
                }
                catch
                {
                    doc = new JsonObject();
                }
            }
            else
            {
                doc = new JsonObject();
            }

            // 有 baseUrl 时一并写入
            var entry = new JsonObject { ["type"] = "api", ["key"] = apiKey };
            // baseUrl is written only when non-empty; a baseUrl stored earlier for this provider
            // is dropped because the whole entry is rebuilt.
            if (!string.IsNullOrEmpty(baseUrl))
                entry["baseUrl"] = baseUrl;
            doc[providerId] = entry;

            var options = JsonWriteOptions;
            // Write errors are not caught here; ApplyRemoteConfigs calls this in a loop without a
            // try.
            WriteAllTextAtomic(path, doc.ToJsonString(options));
        }

        // 删除单个 provider 凭证
        public static void DeleteAuthKey(string providerId)
        {
            // Rewrites the file only when the provider was present; a missing file, parse error or
            // write error is ignored.
            string path = GetAuthPath();
            if (!File.Exists(path))
                return;

            try
            {
                var doc = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                if (doc != null && doc.ContainsKey(providerId))
                {
                    doc.Remove(providerId);
                    var options = JsonWriteOptions;
                    WriteAllTextAtomic(path, doc.ToJsonString(options));
                }
            }
            catch { /* 失败则忽略 */ }
        }

        // 获取 Dify 基础地址（从凭证文件，缺省用默认地址）
        public static string GetDifyBaseUrl()
        {
            // Reads the "dify" entry's baseUrl; a missing file, a missing or empty value, or a
            // parse error all return the built-in default.
            string path = GetAuthPath();
            string defaultUrl = "https://llm-gateway.example";
            if (!File.Exists(path))
                return defaultUrl;

            try
            {
                var doc = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                string? url = doc?["dify"]?["baseUrl"]?.GetValue<string>();
                return !string.IsNullOrEmpty(url) ? url! : defaultUrl;
            }
            catch
            {
                return defaultUrl;
            }
        }

        // ============================================================
        // 全局配置与系统指令文件
        // ============================================================

        private static string GetGlobalConfigPath()
        {
            // The agent's global config file; every writer in this class replaces the whole file
            // atomically.
            return Path.Combine(ConfigHome, "opencode", "opencode.jsonc");
        }

        private static string GetInstructionsDir()
        {
            // Templates are read only from AppDir\Instructions, while BuiltinInstructionsDir below
            // also tries two other folders, so the two can differ when this folder is absent.
            return Path.Combine(AppDir, "Instructions");
        }


        // 读取系统指令模板
        private static string ReadInstructionTemplate(string fileName)
        {
            // Returns empty text for a missing file or any read error; every Ensure* caller treats
            // empty as "leave the written file alone".
            try
            {
                string path = Path.Combine(GetInstructionsDir(), fileName);
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
            catch
            {
                return "";
            }
        }

        private static string GetInstructionPath()
        {
            // Written instruction files live under DataHome, apart from the templates, and these
            // paths are the ones listed in the global config.
            return Path.Combine(DataHome, "clerk-task-mcp.md");
        }

        private static string GetShellSafetyInstructionPath()
        {
            return Path.Combine(DataHome, ShellSafetyInstructionFile);
        }

        private static string GetNetFetchInstructionPath()
        {
            return Path.Combine(DataHome, NetFetchInstructionFile);
        }

        private static string GetMcpGuideInstructionPath()
        {
            return Path.Combine(DataHome, McpGuideInstructionFile);
        }

        // 有外部 MCP 服务器才落盘使用指南，否则删除旧文件。
        public static void EnsureMcpGuideInstructionFile()
        {
            // With no external servers the guide is deleted; otherwise the template is copied when
            // its text differs from the written file.
            try
            {
                string path = GetMcpGuideInstructionPath();
                if (ExternalMcpServers.Count == 0)
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    return;
                }
                string content = ReadInstructionTemplate(McpGuideInstructionFile);
                // A missing template leaves any written guide untouched.
                if (content.Length == 0)
                    return;
                // The text comparison avoids rewriting unchanged content on every sync.
                if (File.Exists(path) && File.ReadAllText(path) == content)
                    return;
                WriteAllTextAtomic(path, content);
            }
            catch { }
        }

        private static string GetMemoryGuideInstructionPath()
        {
            return Path.Combine(DataHome, MemoryGuideInstructionFile);
        }

        // 读取数据目录下的受管系统指令文件
        public static string ReadManagedInstruction(string fileName)
        {
            // Reads a written instruction by file name from DataHome; absent or unreadable files
            // read as empty.
            try
            {
                string path = Path.Combine(DataHome, fileName);
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
            catch
            {
                return "";
            }
        }

        // 记忆文件路径
        public static string GetMemoryPath()
        {
            // Kept in ConfigHome\opencode, unlike the managed instructions, which live in
            // DataHome.
            return Path.Combine(ConfigHome, "opencode", MemoryFile);
        }


        // 受管指令文件从 ConfigHome 迁到 DataHome，旧 memory.md 迁为记忆文件；新位置已存在则保留。
        public static void MigrateInstructionFiles()
        {
            // Moves the three managed instruction files from ConfigHome\opencode to DataHome, then
            // moves an older memory.md onto the memory file.
            string newMemory = GetMemoryPath();
            string[] managed = { "clerk-task-mcp.md", ShellSafetyInstructionFile, MemoryGuideInstructionFile };
            foreach (string name in managed)
                MigrateFile(Path.Combine(ConfigHome, "opencode", name), Path.Combine(DataHome, name));
            // Two old memory locations are tried, DataHome first; because MigrateFile skips an
            // existing target, the second move happens only when the first found nothing.
            MigrateFile(Path.Combine(DataHome, "memory.md"), newMemory);
            MigrateFile(Path.Combine(ConfigHome, "opencode", "memory.md"), newMemory);
        }

        private static void MigrateFile(string oldPath, string newPath)
        {
            try
            {
                // Moves only when the new file is absent and the old one exists; errors are
                // swallowed and leave the old file in place.
                if (File.Exists(newPath) || !File.Exists(oldPath))
                    return;
                string? dir = Path.GetDirectoryName(newPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.Move(oldPath, newPath);
            }
            catch { }
        }

        // 记忆读写
        public static string LoadMemory()
        {
            try
            {
                string path = GetMemoryPath();
                // A missing file or read error gives empty text.
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
            catch
            {
                return "";
            }
        }

        public static void SaveMemory(string? text)
        {
            try
            {
                // Null saves an empty file; write errors are swallowed, so a caller cannot tell
                // whether the save happened.
                WriteAllTextAtomic(GetMemoryPath(), text ?? "");
            }
            catch { }
        }

        // 确保记忆文件存在
        public static void EnsureMemoryFile()
        {
            try
            {
                string path = GetMemoryPath();
                // Creates an empty memory file only when none exists; existing content is never
                // touched.
                if (!File.Exists(path))
                    WriteAllTextAtomic(path, "");
            }
            catch { }
        }

        // 模板内容与目标文件不同时才写
        public static void EnsureShellSafetyInstructionFile()
        {
            try
            {
                // Copies the template to DataHome when the texts differ. The net-fetch and
                // memory-guide versions below use the same three steps (read template, skip empty,
                // skip equal), and none of them deletes a written file when its template is
                // missing.
                string content = ReadInstructionTemplate(ShellSafetyInstructionFile);
                if (content.Length == 0)
                    return;
                string path = GetShellSafetyInstructionPath();
                if (File.Exists(path) && File.ReadAllText(path) == content)
                    return;
                WriteAllTextAtomic(path, content);
            }
            catch { }
        }

        public static void EnsureNetFetchInstructionFile()
        {
            try
            {
                // Same steps as the shell-safety file, for the net-fetch instruction.
                string content = ReadInstructionTemplate(NetFetchInstructionFile);
                if (content.Length == 0)
                    return;
                string path = GetNetFetchInstructionPath();
                if (File.Exists(path) && File.ReadAllText(path) == content)
                    return;
                WriteAllTextAtomic(path, content);
            }
            catch { }
        }

        public static void EnsureMemoryGuideInstructionFile()
        {
            try
            {
                // Same steps again, for the memory-guide instruction.
                string content = ReadInstructionTemplate(MemoryGuideInstructionFile);
                if (content.Length == 0)
                    return;
                string path = GetMemoryGuideInstructionPath();
                if (File.Exists(path) && File.ReadAllText(path) == content)
                    return;
                WriteAllTextAtomic(path, content);
            }
            catch { }
        }

        private static string GetPluginsDir()
        {
            try
            {
                string[] dirs =
                {
                    Path.Combine(AppDir, "Plugins"),
                    Path.Combine(AppContext.BaseDirectory, "Plugins"),
                    Path.GetFullPath(Path.Combine(AppDir, "..", "Resources", "Plugins"))
                };
                // Tries the executable's Plugins folder, the app base folder's Plugins, then
                // Resources\Plugins one level up; if none exists the first path is returned and
                // later file checks simply find nothing.
                return dirs.FirstOrDefault(Directory.Exists) ?? dirs[0];
            }
            catch
            {
                return Path.Combine(AppDir, "Plugins");
            }
        }

        /// <summary>
        /// Plugin file names, identical on both sides of the copy from the bundled Plugins folder
        /// into ConfigHome\opencode\plugins.
        /// </summary>
        private const string IdentityPluginFile = "identity.js";
        private const string McpGuardPluginFile = "mcp-guard.js";

        private static string GetIdentityPluginPath()
        {
            return Path.Combine(ConfigHome, "opencode", "plugins", IdentityPluginFile);
        }

        // 把 identity 插件落盘到 OpenCode 插件目录（内容不同才写）
        public static void EnsureIdentityPlugin()
        {
            try
            {
                string pluginSrc = Path.Combine(GetPluginsDir(), IdentityPluginFile);
                // A missing or empty bundled file returns without touching any written copy.
                if (!File.Exists(pluginSrc))
                    return;
                string content = File.ReadAllText(pluginSrc);
                if (content.Length == 0)
                    return;
                string targetPath = GetIdentityPluginPath();
                // Skips the write when the written plugin's text already matches.
                if (File.Exists(targetPath) && File.ReadAllText(targetPath) == content)
                    return;
                string? targetDir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);
                WriteAllTextAtomic(targetPath, content);
            }
            catch { }
        }

        private static string GetMcpGuardPluginPath()
        {
            return Path.Combine(ConfigHome, "opencode", "plugins", McpGuardPluginFile);
        }

        // 把 mcp-guard 插件落盘到 OpenCode 插件目录（内容不同才写）
        public static void EnsureMcpGuardPlugin()
        {
            try
            {
                // Same copy-if-different steps as EnsureIdentityPlugin, for the MCP guard plugin
                // file.
                string pluginSrc = Path.Combine(GetPluginsDir(), McpGuardPluginFile);
                if (!File.Exists(pluginSrc))
                    return;
                string content = File.ReadAllText(pluginSrc);
                if (content.Length == 0)
                    return;
                string targetPath = GetMcpGuardPluginPath();
                if (File.Exists(targetPath) && File.ReadAllText(targetPath) == content)
                    return;
                string? targetDir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);
                WriteAllTextAtomic(targetPath, content);
            }
            catch { }
        }

        // 任务指令文件
        public static void EnsureInstructionFile()
        {
            try
            {
                // 授权状态未知（CanUseTask 为 null）时不落盘任务指令。
                if (!CanUseTask.HasValue)
                    return;

                // BuildInstruction picks the enabled or disabled template from CanUseTask; an
                // empty result, meaning a missing template, leaves the written file as it is.
                string content = BuildInstruction();
                if (content.Length == 0)
                    return;

                string targetPath = GetInstructionPath();
                // Compared after placeholder replacement, so running on a machine with another
                // name rewrites the file.
                if (File.Exists(targetPath) && File.ReadAllText(targetPath) == content)
                    return;

                WriteAllTextAtomic(targetPath, content);
            }
            catch { }
        }

        // 程序自带的内建 Skill 目录
        public static string? BundledSkillsDir
        {
            get
            {
                try
                {
                    // First existing of AppDir\Skills, the app base Skills folder and
                    // ..\Resources\Skills; null when none exists or a path is invalid, which makes
                    // EnsureBuiltinSkills return early.
                    string[] candidates =
                    {
                        Path.Combine(AppDir, "Skills"),
                        Path.Combine(AppContext.BaseDirectory, "Skills"),
                        Path.GetFullPath(Path.Combine(AppDir, "..", "Resources", "Skills"))
                    };
                    foreach (string candidate in candidates)
                    {
                        if (Directory.Exists(candidate))
                            return candidate;
                    }
                    return null;
                }
                catch { return null; }
            }
        }

        // 程序自带的指令目录
        public static string? BuiltinInstructionsDir
        {
            get
            {
                try
                {
                    // Same three-folder search as BundledSkillsDir, for the Instructions folder.
                    string[] candidates =
                    {
                        Path.Combine(AppDir, "Instructions"),
                        Path.Combine(AppContext.BaseDirectory, "Instructions"),
                        Path.GetFullPath(Path.Combine(AppDir, "..", "Resources", "Instructions"))
                    };
                    foreach (string candidate in candidates)
                    {
                        if (Directory.Exists(candidate))
                            return candidate;
                    }
                    return null;
                }
                catch { return null; }
            }
        }

        // 内建指令文件名清单（顶层 *.md，排除 .disabled.md）；目录缺失返回空列表。
        public static List<string> BuiltinPromptKeys()
        {
            try
            {
                string? dir = BuiltinInstructionsDir;
                if (string.IsNullOrEmpty(dir))
                    return new List<string>();
                // File names only, not paths, sorted with the default string comparer;
                // ".disabled.md" variants are left out, so a disabled template never appears as
                // its own key.
                return Directory.GetFiles(dir, "*.md")
                    .Select(Path.GetFileName)
                    .Where(x => !string.IsNullOrEmpty(x)
                                && !x!.EndsWith(".disabled.md", StringComparison.OrdinalIgnoreCase))
                    .Select(x => x!)
                    .OrderBy(x => x)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        // 读某条内建指令原文
        public static string ReadBuiltinPromptText(string? key)
        {
            try
            {
                // Blank keys and a missing folder give empty text; the key is joined to the folder
                // as a file name.
                if (string.IsNullOrWhiteSpace(key))
                    return "";
                string? dir = BuiltinInstructionsDir;
                if (string.IsNullOrEmpty(dir))
                    return "";
                string path = Path.Combine(dir, key!);
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Null-safe public wrapper over IsTaskSkill.
        /// </summary>
        public static bool IsTaskSkillSlug(string? slug) => !string.IsNullOrEmpty(slug) && IsTaskSkill(slug!);

        // 内建 Skill 的 slug 清单（BundledSkillsDir 直下子目录名）；读不到源目录时返回空。
        public static IReadOnlyCollection<string> BuiltinSkillSlugs
        {
            get
            {
                try
                {
                    // Rescans the folder on every read and returns its subfolder names, or an
                    // empty array when the folder is missing or unreadable.
                    string? root = BundledSkillsDir;
                    if (string.IsNullOrEmpty(root))
                        return Array.Empty<string>();
                    return Directory.GetDirectories(root)
                        .Select(Path.GetFileName)
                        .Where(n => !string.IsNullOrEmpty(n))
                        .Select(n => n!)
                        .ToList();
                }
                catch
                {
                    return Array.Empty<string>();
                }
            }
        }

        // 是否为程序内建类 Skill（任务域两项 + 内建目录）
        public static bool IsManagedSkillSlug(string? slug)
        {
            if (string.IsNullOrEmpty(slug))
                return false;
            // Task skills count as managed even when they are not in the bundled folder.
            if (IsTaskSkill(slug!))
                return true;
            // Case-insensitive match against bundled folder names, re-reading the folder on each
            // call.
            foreach (string builtin in BuiltinSkillSlugs)
                if (string.Equals(builtin, slug, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // 把内建 Skill 同步到 ~/.agents/skills。任务域两项仅在授权时同步，
        // 明确无权限（CanUseTask == false）时删除，未知（null）时不动。
        public static void EnsureBuiltinSkills()
        {
            try
            {
                // Called from SetCanUseTask and BuildInstructions, so every config rebuild and
                // every permission change re-syncs skills.
                string? src = BundledSkillsDir;
                // No bundled folder: nothing is synced and retired skills are not reclaimed
                // either.
                if (string.IsNullOrEmpty(src))
                    return;
                // Skills are installed to .agents\skills in the user profile, outside the app's
                // own folders.
                string targetRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".agents", "skills");
                if (!Directory.Exists(targetRoot))
                    Directory.CreateDirectory(targetRoot);
                foreach (string dir in Directory.GetDirectories(src))
                {
                    string name = Path.GetFileName(dir);
                    string targetDir = Path.Combine(targetRoot, name);
                    if (IsTaskSkill(name))
                    {
                        // GetValueOrDefault is false for null, so an unknown permission neither
                        // syncs nor, because of the HasValue check below, deletes task skills.
                        if (CanUseTask.GetValueOrDefault())
                        {
                            if (SyncManagedDirectory(dir, targetDir))
                                LogService.Write("[Skills] updated builtin skill: " + name);
                        }
                        else if (CanUseTask.HasValue
                                 && CanUseTask.Value == false
                                 && Directory.Exists(targetDir))
                        {
                            // Only an explicit false deletes the installed task skill folder; a
                            // failed delete is ignored and tried again on the next sync.
                            try { Directory.Delete(targetDir, recursive: true); } catch { }
                        }
                    }
                    else if (SyncManagedDirectory(dir, targetDir))
                    {
                        // Non-task skills are always synced; SyncManagedDirectory returns true
                        // only when a file was copied, so nothing is logged when nothing changed.
                        LogService.Write("[Skills] updated builtin skill: " + name);
                    }
                }
                // Runs after the sync, checking each retired slug against the current bundled
                // list.
                ReclaimRetiredBuiltinSkills(targetRoot);
            }
            catch { }
        }

        // 回收已下架的内建 skill（见 RetiredBuiltinSkills）
        private static void ReclaimRetiredBuiltinSkills(string skillsRoot)
        {
            foreach (KeyValuePair<string, string> item in RetiredBuiltinSkills)
            {
                string slug = item.Key;
                string expectedName = item.Value;
                try
                {
                    // 仍在内建目录里 → 跳过
                    if (IsManagedSkillSlug(slug))
                        continue;
                    // Path of a retired slug's installed folder; a slug that is bundled again was
                    // skipped just above, so a returning skill is never deleted here.
                    string dir = Path.Combine(skillsRoot, slug);
                    string skillMd = Path.Combine(dir, "SKILL.md");
                    // Without SKILL.md the folder cannot be identified, so it is left alone.
                    if (!File.Exists(skillMd))
                        continue;
                    // Only the name field of the parsed frontmatter is used.
                    var (name, _, _) = SkillLocalStore.ParseFrontmatter(File.ReadAllText(skillMd));
                    // Exact, case-sensitive match after trimming; a folder reusing the slug under
                    // another name survives.
                    if (!string.Equals((name ?? "").Trim(), expectedName, StringComparison.Ordinal))
                    {
                        // slug 相同但 name 不符（用户自建）→ 不动
                        LogService.Write("[Skills] retired builtin kept (name mismatch): " + slug);
                        continue;
                    }
                    // The folder is deleted before SkillSyncStore.Remove, so if the delete throws
                    // the store entry is kept and the failure is logged.
                    Directory.Delete(dir, recursive: true);
                    SkillSyncStore.Remove(slug);
                    LogService.Write("[Skills] reclaimed retired builtin skill: " + slug);
                }
                catch (Exception ex)
                {
                    // Errors are logged per slug, so one failure does not stop the others.
                    LogService.Write("[Skills] reclaim retired builtin failed: " + slug + " " + ex.Message);
                }
            }
        }

        // 递归同步目录，文件内容不同才写；返回是否有变更。
        private static bool SyncManagedDirectory(string source, string target)
        {
            // One-way copy: new or differing files are copied, and files that exist only in the
            // target stay in place.
            bool changed = false;
            try
            {
                // The target folder is created even when the source folder is empty.
                Directory.CreateDirectory(target);
                foreach (string src in Directory.GetFiles(source))
                {
                    string dst = Path.Combine(target, Path.GetFileName(src));
                    // FilesEqual returns false on an IO error, so such a file is copied again.
                    if (!File.Exists(dst) || !FilesEqual(src, dst))
                    {
                        File.Copy(src, dst, overwrite: true);
                        changed = true;
                    }
                }
                foreach (string srcDir in Directory.GetDirectories(source))
                {
                    // Recurses into subfolders and folds their change flags into this level's
                    // result.
                    if (SyncManagedDirectory(srcDir, Path.Combine(target, Path.GetFileName(srcDir))))
                        changed = true;
                }
            }
            catch { }
            // An error part-way stops the sync of this folder, but files already copied are still
            // reported through changed.
            return changed;
        }

        private static bool FilesEqual(string a, string b)
        {
            try
            {
                // Compares length first, then byte by byte. Example: two 4,096-byte files that
                // differ at byte 10 leave the loop there with byteA != byteB and return false;
                // identical files end with both reads at -1.
                if (new FileInfo(a).Length != new FileInfo(b).Length)
                    return false;
                using FileStream streamA = File.OpenRead(a), streamB = File.OpenRead(b);
                int byteA, byteB;
                do
                {
                    byteA = streamA.ReadByte();
                    byteB = streamB.ReadByte();
                }
                while (byteA == byteB && byteA != -1);
                return byteA == byteB;
            }
            catch
            {
                // Any error reads as "different".
                return false;
            }
        }

        private static bool IsTaskSkill(string slug)
        {
            // Case-insensitive match against TaskSkillSlugs.
            foreach (string s in TaskSkillSlugs)
                if (string.Equals(s, slug, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // 确保各指令文件、记忆文件、内建 Skill 与插件落盘，返回存在的指令文件路径列表（无则 null）。
        private static JsonArray? BuildInstructions()
        {
            // Side effects first: every instruction file, the memory file, bundled skills and both
            // plugins are written or refreshed before the list is built, so the list reflects what
            // is now on disk.
            EnsureInstructionFile();
            EnsureShellSafetyInstructionFile();
            EnsureNetFetchInstructionFile();
            EnsureMemoryGuideInstructionFile();
            EnsureMcpGuideInstructionFile();
            EnsureMemoryFile();
            EnsureBuiltinSkills();
            EnsureIdentityPlugin();
            EnsureMcpGuardPlugin();

            var instructions = new JsonArray();
            // Only these five written instructions are listed, in this order, and only those that
            // exist; a file skipped because its template was missing is left out.
            foreach (string path in new[] { GetInstructionPath(), GetShellSafetyInstructionPath(), GetNetFetchInstructionPath(), GetMemoryGuideInstructionPath(), GetMcpGuideInstructionPath() })
            {
                if (File.Exists(path))
                    instructions.Add(JsonValue.Create(path));
            }
            // null tells the callers to remove the instructions key instead of writing an empty
            // array.
            return instructions.Count > 0 ? instructions : null;
        }

        // 把当前指令文件列表写入全局配置
        public static void SyncInstructionsConfig()
        {
            // Patches only the instructions key of an existing global config; when the file does
            // not exist nothing is created.
            string path = GetGlobalConfigPath();
            if (!File.Exists(path))
                return;
            try
            {
                if (!(JsonNode.Parse(File.ReadAllText(path)) is JsonObject doc))
                    return;
                // BuildInstructions also rewrites the instruction files, plugins and skills as a
                // side effect.
                JsonArray? instructions = BuildInstructions();
                if (instructions != null)
                    doc["instructions"] = instructions;
                else
                    doc.Remove("instructions");
                WriteAllTextAtomic(path, doc.ToJsonString(JsonWriteOptions));
            }
            catch { }
        }

        // ============================================================
        // 外部 MCP 服务器与工作区授权
        // ============================================================
        private static readonly List<McpServerEntry> ExternalMcpServers = new List<McpServerEntry>();

        /// <summary>
        /// Returns the live list, which changes whenever LoadMcpServers or SetMcpServers runs.
        /// </summary>
        public static IReadOnlyList<McpServerEntry> GetExternalMcpServers() => ExternalMcpServers;

        internal static void SetExternalMcpServersForTest(IEnumerable<McpServerEntry>? servers)
        {
            // Replaces the in-memory list only; unlike SetMcpServers it writes no files. Null
            // servers and blank names are dropped.
            ExternalMcpServers.Clear();
            foreach (McpServerEntry server in servers ?? Enumerable.Empty<McpServerEntry>())
            {
                if (server != null && !string.IsNullOrWhiteSpace(server.Name))
                    ExternalMcpServers.Add(server);
            }
        }

        // 按显示名或内部名解析内部名；找不到原样返回
        internal static string ResolveMcpInternalName(string labelOrName)
        {
            // Matches the argument against each server's Label or Name, ignoring case, and returns
            // that server's Name. Example: a grant stored as the label "Docs" resolves to the
            // server named "docs"; an unknown value comes back unchanged, so it still appears in
            // the guard file.
            foreach (McpServerEntry server in ExternalMcpServers)
            {
                if (string.Equals(server.Label, labelOrName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(server.Name, labelOrName, StringComparison.OrdinalIgnoreCase))
                    return server.Name;
            }
            return labelOrName;
        }

        /// <summary>
        /// Read-only view of the live grant map.
        /// </summary>
        public static IReadOnlyDictionary<string, List<string>> GetMcpWorkspaceGrants() => McpWorkspaceGrants;

        public static List<string> GetMcpGrantsFor(string? directory)
        {
            string key = NormalizeWorkspacePath(directory);
            // Returns the stored list itself, so changing it changes the in-memory grants without
            // a write; a miss returns a new empty list.
            return key.Length > 0 && McpWorkspaceGrants.TryGetValue(key, out List<string>? grants) ? grants : new List<string>();
        }

        /// <summary>
        /// True if any workspace has at least one grant; BuildMcpConfig uses this single flag to
        /// enable or disable every external server at once.
        /// </summary>
        public static bool HasAnyMcpGrant => McpWorkspaceGrants.Values.Any(v => v.Count > 0);

        public static void SetMcpWorkspaceGrants(string? directory, IEnumerable<string?>? names)
        {
            string key = NormalizeWorkspacePath(directory);
            // A blank directory is ignored.
            if (key.Length == 0)
                return;
            // Names are trimmed, blanks dropped and duplicates removed ignoring case, keeping the
            // first spelling. Example: [" a ", "A", ""] becomes ["a"].
            List<string> list = (names ?? Enumerable.Empty<string?>())
                .Select(x => (x ?? "").Trim())
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An empty result removes the workspace entry rather than storing an empty list.
            if (list.Count == 0)
                McpWorkspaceGrants.Remove(key);
            else
                McpWorkspaceGrants[key] = list;
            // Guard file first, then settings, then the agent config; SetMcpProxy re-evaluates
            // HasAnyMcpGrant, so granting the first workspace turns external servers on and
            // removing the last turns them off.
            WriteMcpGuardConfig();
            WriteSettings();
            SetMcpProxy();
        }

        // 工作区路径归一化（trim + 去引号 + GetFullPath + 去尾部分隔符）
        public static string NormalizeWorkspacePath(string? raw)
        {
            // Trims spaces and surrounding double quotes, makes the path absolute and drops
            // trailing separators. Example: a quoted C:\Work\Proj\ becomes C:\Work\Proj. A path
            // that GetFullPath rejects is kept as trimmed, and relative input resolves against the
            // process's current directory.
            string p = (raw ?? "").Trim().Trim('"');
            if (p.Length == 0)
                return "";
            try { p = Path.GetFullPath(p); } catch { }
            return p.TrimEnd('\\', '/');
        }

        // 是否为程序自用的控制目录（消息缓存 / 秘书目录及其子目录）
        public static bool IsControlDir(string? path)
        {
            try
            {
                // True when the path is the messages folder or the concierge folder under
                // DataHome, or lies inside either.
                string p = NormalizeWorkspacePath(path);
                if (p.Length == 0)
                    return false;
                foreach (string dir in new[] { MessagesDir, Path.Combine(DataHome, "concierge") })
                {
                    string root = NormalizeWorkspacePath(dir);
                    if (root.Length == 0)
                        continue;
                    if (string.Equals(p, root, StringComparison.OrdinalIgnoreCase))
                        return true;
                    // The separator after the root matters: a path inside the messages folder
                    // matches, but a sibling folder named messages2 does not.
                    if (p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        return true;
                    // Also checks a forward slash after the root, for paths that kept forward
                    // slashes.
                    if (p.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            // Errors count as not a control folder.
            return false;
        }

        private static string GetMcpGuardPath()
        {
            // Guard file written by WriteMcpGuardConfig from the server list and the grants.
            return Path.Combine(DataHome, "mcp-guard.json");
        }

        // 写 mcp-guard.json：服务器清单 + 各工作区授权（授权名解析为内部名）
        public static void WriteMcpGuardConfig()
        {
            try
            {
                // Rebuilt from scratch from the in-memory server list and grants; errors are
                // swallowed and leave the previous file.
                var guard = new JsonObject();
                var servers = new JsonArray();
                foreach (McpServerEntry server in ExternalMcpServers)
                {
                    // Every server is listed, including disabled ones and names BuildMcpConfig
                    // would reject; a blank ToolPrefix becomes the name plus an underscore, so
                    // "docs" gets "docs_".
                    servers.Add(new JsonObject
                    {
                        ["name"] = server.Name,
                        ["prefix"] = string.IsNullOrWhiteSpace(server.ToolPrefix) ? server.Name + "_" : server.ToolPrefix,
                        ["displayName"] = server.Label
                    });
                }
                guard["servers"] = servers;

                var grants = new JsonObject();
                foreach (KeyValuePair<string, List<string>> kv in McpWorkspaceGrants)
                {
                    // Empty grant lists are left out.
                    if (kv.Value.Count == 0)
                        continue;
                    var arr = new JsonArray();
                    // Grant names are written as internal names, so a grant saved under a display
                    // label still matches a server entry above.
                    foreach (string n in kv.Value)
                        arr.Add(ResolveMcpInternalName(n));
                    grants[kv.Key] = arr;
                }
                guard["grants"] = grants;
                WriteAllTextAtomic(GetMcpGuardPath(), guard.ToJsonString(JsonWriteOptions));
            }
            catch { }
        }

        private static string GetMcpServersPath()
        {
            // Persisted external server list, read by LoadMcpServers and written by SetMcpServers.
            return Path.Combine(DataHome, "mcp-servers.json");
        }

        public static void LoadMcpServers()
        {
            // Cleared before reading, so a missing, unreadable or malformed file leaves no
            // servers.
            ExternalMcpServers.Clear();
            try
            {
                string path = GetMcpServersPath();
                if (!File.Exists(path))
                    return;
                // The file must be an object holding an "items" array; anything else gives an
                // empty list.
                if (!(JsonNode.Parse(File.ReadAllText(path))?["items"] is JsonArray items))
                    return;
                foreach (JsonNode? item in items)
                {
                    string name = item?["name"]?.GetValue<string>() ?? "";
                    // Entries without a name are skipped.
                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    // Missing fields default: display name to the name, prefix and endpoint to
                    // empty, enabled to true. A field of the wrong JSON type throws and ends the
                    // load, keeping the servers added so far.
                    ExternalMcpServers.Add(new McpServerEntry
                    {
                        Name = name,
                        DisplayName = item?["displayName"]?.GetValue<string>() ?? name,
                        ToolPrefix = item?["toolPrefix"]?.GetValue<string>() ?? "",
                        Endpoint = item?["endpoint"]?.GetValue<string>() ?? "",
                        Enabled = item?["enabled"]?.GetValue<bool>() ?? true
                    });
                }
            }
            catch { }
        }

        public static void SetMcpServers(IEnumerable<McpServerEntry>? servers)
        {
            // Replaces the server list, writes it to disk, then refreshes every dependent file:
            // the MCP guide instruction, the guard file, the mcp section of the agent config and
            // the config's instruction list.
            ExternalMcpServers.Clear();
            if (servers != null)
            {
                foreach (McpServerEntry server in servers)
                {
                    // Null entries and blank names are dropped, the same filter LoadMcpServers
                    // applies.
                    if (server != null && !string.IsNullOrWhiteSpace(server.Name))
                        ExternalMcpServers.Add(server);
                }
            }
            try
            {
                var doc = new JsonObject();
                var items = new JsonArray();
                foreach (McpServerEntry server in ExternalMcpServers)
                {
                    items.Add(new JsonObject
                    {
                        ["name"] = server.Name,
                        ["displayName"] = server.DisplayName,
                        ["toolPrefix"] = server.ToolPrefix,
                        ["endpoint"] = server.Endpoint,
                        ["enabled"] = server.Enabled
                    });
                }
                doc["items"] = items;
                string path = GetMcpServersPath();
                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                WriteAllTextAtomic(path, doc.ToJsonString(JsonWriteOptions));
            }
            catch { }
            // These refreshes run even when the file write above failed. The guide must be written
            // or deleted before SyncInstructionsConfig rebuilds the config.
            EnsureMcpGuideInstructionFile();
            WriteMcpGuardConfig();
            SetMcpProxy();
            SyncInstructionsConfig();
        }

        // 本机 MCP 代理配置：内置 clerk 入口 + 每个启用的外部服务器（有任一授权才启用）
        private static JsonObject? BuildMcpConfig()
        {
            // Without a running proxy there is no mcp section; callers then remove the key.
            if (McpProxyPort <= 0)
                return null;
            // The built-in entry is always present and enabled whenever the proxy port is set.
            var mcp = new JsonObject
            {
                ["clerk"] = new JsonObject
                {
                    ["type"] = "remote",
                    ["url"] = $"http://127.0.0.1:{McpProxyPort}/mcp",
                    ["enabled"] = true
                }
            };
            foreach (McpServerEntry server in ExternalMcpServers)
            {
                // Disabled servers and names that fail IsSafeMcpName are left out, because the
                // name becomes part of the proxy path.
                if (server.Enabled && !string.IsNullOrWhiteSpace(server.Name) && IsSafeMcpName(server.Name))
                {
                    // Each external server goes through the local proxy under its own path segment
                    // and is enabled only if some workspace has any grant; per-workspace limits
                    // are not expressed here.
                    mcp[server.Name] = new JsonObject
                    {
                        ["type"] = "remote",
                        ["url"] = $"http://127.0.0.1:{McpProxyPort}/ext/{server.Name}/mcp",
                        ["enabled"] = HasAnyMcpGrant
                    };
                }
            }
            return mcp;
        }

        private static bool IsSafeMcpName(string name)
        {
            // At most 64 characters, each a letter, digit, '-' or '_'. Example: "team-docs_2"
            // passes and "team docs" fails on the space. Non-ASCII letters also pass, and an empty
            // name passes, so callers filter blanks first.
            return name.Length <= 64 && name.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
        }

        private static void ApplyPermission(JsonObject root)
        {
            // Every writer of the global config calls this just before writing, so the policy and
            // the AutoAllowPermission choice are reapplied after any other section changes.
            SecurityPolicyService.ApplyToConfig(root, AutoAllowPermission);
        }

        /// <summary>
        /// Public form of GetGlobalConfigPath.
        /// </summary>
        public static string GlobalConfigPath => GetGlobalConfigPath();

        // 全局配置中的受管安全字段是否与策略生成结果一致
        public static bool IsSecurityConfigIntact()
        {
            try
            {
                // Without a loaded policy there is nothing to check, so the config counts as
                // intact.
                if (!SecurityPolicyService.HasPolicy)
                    return true;
                string path = GetGlobalConfigPath();
                // A missing or non-object config counts as not intact.
                if (!File.Exists(path))
                    return false;
                if (!(JsonNode.Parse(File.ReadAllText(path)) is JsonObject doc))
                    return false;
                // The policy is applied to an empty object so only the policy's own output is
                // hashed on the expected side.
                var expected = new JsonObject();
                SecurityPolicyService.ApplyToConfig(expected, AutoAllowPermission);
                // Compares the managed security parts of the file on disk with the same parts
                // generated fresh.
                return string.Equals(ManagedSecurityHash(doc), ManagedSecurityHash(expected), StringComparison.Ordinal);
            }
            catch
            {
                // Any read or parse error counts as not intact.
                return false;
            }
        }

        private static string ManagedSecurityHash(JsonObject root)
        {
            // Hashes permission, share, and experimental.subagent_depth and experimental.policies,
            // serialized as compact JSON, with SHA-256, returned as lowercase hex.
            var managed = new JsonObject
            {
                ["permission"] = root["permission"]?.DeepClone(),
                ["share"] = root["share"]?.DeepClone()
            };
            // Without an experimental object those two keys are absent from the hashed object, so
            // both sides must lack it to match.
            if (root["experimental"] is JsonObject experimental)
            {
                managed["subagent_depth"] = experimental["subagent_depth"]?.DeepClone();
                managed["policies"] = experimental["policies"]?.DeepClone();
            }
            using SHA256 sha = SHA256.Create();
            // The hash covers serialized text, so property order inside these nodes counts: equal
            // content in a different order gives a different hash.
            byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(managed.ToJsonString()));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        public static void RefreshPermissionConfig()
        {
            // Reapplies only the permission policy to an existing config; a missing file or a
            // parse error does nothing.
            string path = GetGlobalConfigPath();
            if (!File.Exists(path))
                return;
            try
            {
                if (!(JsonNode.Parse(File.ReadAllText(path)) is JsonObject doc))
                    return;
                ApplyPermission(doc);
                WriteAllTextAtomic(path, doc.ToJsonString(JsonWriteOptions));
            }
            catch { }
        }

        // 把 MCP 配置写入全局配置（无则移除 mcp 键）
        public static void SetMcpProxy()
        {
            // Patches the mcp section of an existing global config and reapplies the permission
            // policy; nothing is created when the config file is absent.
            string path = GetGlobalConfigPath();
            if (!File.Exists(path))
                return;
            try
            {
                if (!(JsonNode.Parse(File.ReadAllText(path)) is JsonObject doc))
                    return;
                JsonObject? mcp = BuildMcpConfig();
                // A null result (no proxy port) removes any earlier mcp section, so old proxy
                // addresses do not remain.
                if (mcp != null)
                    doc["mcp"] = mcp;
                else
                    doc.Remove("mcp");
                ApplyPermission(doc);
                WriteAllTextAtomic(path, doc.ToJsonString(JsonWriteOptions));
            }
            catch { }
        }

        // 构建任务指令：无权限时读 .disabled 版本，并替换机器名占位符。
        private static string BuildInstruction()
        {
            // Only an explicit false selects the disabled template; null and true both read the
            // normal one, though EnsureInstructionFile never calls this while the value is null.
            bool? authorized = CanUseTask;
            string path = authorized == false
                ? "clerk-task-mcp.disabled.md"
                : "clerk-task-mcp.md";
            // Every occurrence of the placeholder is replaced with the real machine name, not
            // ReportMachineName.
            return ReadInstructionTemplate(path)
                .Replace(MachineNamePlaceholder, Environment.MachineName);
        }

        // 视觉模型判定（按 id+name 子串）
        private static bool IsVisionModel(string? id, string? name)
        {
            // Joins id and name, lowercases them and looks for any of the listed substrings.
            // Example: the id "x-vl-7b" contains "-vl" and counts as vision, while "plain-chat"
            // matches none.
            string s = ((id ?? "") + " " + (name ?? "")).ToLowerInvariant();
            return s.Contains("vision") || s.Contains("omni") || s.Contains("-vl") || s.Contains("vl-")
                || s.Contains("_vl")
                || s.Contains("gpt-4o") || s.Contains("gpt-4.1") || s.Contains("claude")
                || s.Contains("gemini") || s.Contains("pixtral");
        }

        // 构建单个模型定义；未给上限时用默认值，未给视觉能力时按名称判定。
        private static JsonObject BuildModelConfig(string id, string name, bool? supportsVision = null, int contextWindow = 0, int outputLimit = 0)
        {
            // Cost is always written as 1.0 for input and output. Limits of 0 or less fall back to
            // the defaults: contextWindow 0 with outputLimit 8192 gives 128000 and 8192.
            var config = new JsonObject
            {
                ["name"] = name,
                ["cost"] = new JsonObject { ["input"] = 1.0, ["output"] = 1.0 },
                ["limit"] = new JsonObject { ["context"] = contextWindow > 0 ? contextWindow : DefaultContextWindow, ["output"] = outputLimit > 0 ? outputLimit : DefaultOutputLimit }
            };
            // An explicit supportsVision wins; only null falls back to the name heuristic, so
            // false turns image input off even for a matching name.
            if (supportsVision ?? IsVisionModel(id, name))
            {
                // Vision models get attachments enabled and text plus image input modalities.
                config["attachment"] = true;
                config["modalities"] = new JsonObject
                {
                    ["input"] = new JsonArray { "text", "image" }
                };
            }
            return config;
        }

        // 按内置 Provider 表重建全局配置
        public static void SyncGlobalConfig(HashSet<string> activeProviderIds)
        {
            // Writes a fresh global config from the built-in Providers table; everything
            // previously in the file is replaced.
            string path = GetGlobalConfigPath();
            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var provider = new JsonObject();
            foreach (string providerId in activeProviderIds)
            {
                // Ids missing from the built-in table are skipped without notice.
                if (!Providers.TryGetValue(providerId, out ProviderDef? def))
                    continue;
                // Every provider entry gets the same SDK package and the same two-entry model
                // blacklist.
                var providerData = new JsonObject
                {
                    ["name"] = def.Name,
                    ["npm"] = "@ai-sdk/openai-compatible",
                    ["blacklist"] = new JsonArray { "deepseek-chat", "deepseek-reasoner" }
                };
                // The "dify" provider goes through the local proxy when its port is set; otherwise
                // the table's ApiUrl is used, and an empty ApiUrl writes no api key.
                if (providerId == "dify" && DifyProxyPort > 0)
                    providerData["api"] = $"http://127.0.0.1:{DifyProxyPort}/v1";
                else if (!string.IsNullOrEmpty(def.ApiUrl))
                    providerData["api"] = def.ApiUrl;

                var models = new JsonObject();
                // Table tuples are (display name, model id, vision); vision is always given here,
                // so the name heuristic is never consulted.
                foreach ((string modelName, string modelId, bool vision) in def.Models)
                    models[modelId] = BuildModelConfig(modelId, modelName, vision);
                providerData["models"] = models;
                provider[providerId] = providerData;
            }

            var doc = new JsonObject
            {
                ["$schema"] = "https://opencode.ai/config.json",
                ["provider"] = provider
            };
            // Sections are added in this order, with permission last, the same order
            // ApplyRemoteConfigs uses.
            JsonObject? mcp = BuildMcpConfig();
            if (mcp != null)
                doc["mcp"] = mcp;
            JsonArray? instructions = BuildInstructions();
            if (instructions != null)
                doc["instructions"] = instructions;
            ApplyPermission(doc);

            var opts = JsonWriteOptions;
            WriteAllTextAtomic(path, doc.ToJsonString(opts));
        }

        // 应用服务器下发的 Provider 配置：记录非聊天模型、清理过期凭证、写凭证与图片环境、重建全局配置。
        public static void ApplyRemoteConfigs(List<LlmConfigItem> configs)
        {
            // An empty list changes nothing at all: credentials, image env, the non-chat list and
            // the global config all stay as they were.
            if (configs.Count == 0)
                return;

            // Every model whose Kind is not 0 is recorded as a non-chat model with its provider
            // and label; the list is replaced, not merged.
            _nonChatModels = configs
                .SelectMany(c => c.Models.Where(m => m.Kind != 0)
                    .Select(m => new NonChatModelDef
                    {
                        Id = m.Id,
                        Name = m.Name,
                        ProviderId = c.ProviderId,
                        ProviderName = c.ProviderName,
                        Kind = m.Kind,
                        KindLabel = KindLabelOf(m.Kind)
                    }))
                .ToList();

            // Providers present in this delivery; credentials for any other provider are removed
            // below.
            var keep = new HashSet<string>(configs.Select(c => c.ProviderId));

            // 删除不在本次下发中的 provider 凭证
            string authPath = GetAuthPath();
            if (File.Exists(authPath))
            {
                try
                {
                    var doc = (JsonNode.Parse(File.ReadAllText(authPath)) as JsonObject) ?? new JsonObject();
                    // Keys are collected into a list first, because removing while enumerating the
                    // JsonObject would throw.
                    var removedKeys = doc.Select(kv => kv.Key).Where(k => !keep.Contains(k)).ToList();
                    foreach (string k in removedKeys)
                        doc.Remove(k);
                    // The file is rewritten only when something was removed; errors here are
                    // ignored and the saves below still run.
                    if (removedKeys.Count > 0)
                    {
                        string? dir = Path.GetDirectoryName(authPath);
                        if (!string.IsNullOrEmpty(dir))
                            Directory.CreateDirectory(dir);
                        var wopts = JsonWriteOptions;
                        WriteAllTextAtomic(authPath, doc.ToJsonString(wopts));
                    }
                }
                catch { }
            }

            foreach (LlmConfigItem cfg in configs)
            {
                // Each provider's key and base URL is saved, replacing its whole entry; a write
                // error is not caught and stops the rest of this method.
                SaveAuthKey(cfg.ProviderId, cfg.ApiKey, cfg.BaseUrl);
            }

            // The image env follows the same delivery and is deleted when no provider offers a
            // Kind 1 model.
            WriteImageEnvFile(configs);

            string path = GetGlobalConfigPath();
            string? configDir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(configDir) && !Directory.Exists(configDir))
                Directory.CreateDirectory(configDir);

            var provider = new JsonObject();
            foreach (LlmConfigItem cfg in configs)
            {
                var providerData = new JsonObject
                {
                    ["name"] = cfg.ProviderName,
                    ["npm"] = "@ai-sdk/openai-compatible",
                    ["blacklist"] = new JsonArray { "deepseek-chat", "deepseek-reasoner" }
                };

                string baseUrl = "";
                // Base URL priority: the local proxy for "dify" when its port is set, then the
                // delivered base URL, then the built-in table's ApiUrl for a known id; if all are
                // empty no api key is written.
                if (cfg.ProviderId == "dify" && DifyProxyPort > 0)
                {
                    baseUrl = $"http://127.0.0.1:{DifyProxyPort}/v1";
                }
                else if (!string.IsNullOrEmpty(cfg.BaseUrl))
                {
                    baseUrl = cfg.BaseUrl;
                }
                else if (Providers.TryGetValue(cfg.ProviderId, out ProviderDef? pd))
                {
                    baseUrl = pd.ApiUrl;
                }
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    providerData["api"] = baseUrl;
                }

                var models = new JsonObject();
                foreach (LlmModelDef m in cfg.Models)
                {
                    // Only Kind 0 models go into the provider's model list; other kinds were
                    // recorded above instead.
                    if (m.Kind == 0)
                        models[m.Id] = BuildModelConfig(m.Id, m.Name, m.SupportsVision, m.ContextWindow, m.OutputLimit);
                }
                providerData["models"] = models;

                // If a provider id appears twice in the delivery, the later entry replaces the
                // earlier one here.
                provider[cfg.ProviderId] = providerData;
            }

            var configDoc = new JsonObject
            {
                ["$schema"] = "https://opencode.ai/config.json",
                ["provider"] = provider
            };

            // MCP, instructions and permission are attached exactly as in SyncGlobalConfig, so
            // both paths produce the same shape.
            JsonObject? mcp = BuildMcpConfig();
            if (mcp != null)
                configDoc["mcp"] = mcp;

            JsonArray? instructions = BuildInstructions();
            if (instructions != null)
                configDoc["instructions"] = instructions;

            ApplyPermission(configDoc);

            var opts = JsonWriteOptions;
            WriteAllTextAtomic(path, configDoc.ToJsonString(opts));
        }

        // ============================================================
        // 辅助模型（非聊天型，kind 1-6）
        // ============================================================

        public static string GetImageEnvPath()
        {
            // Image env file kept beside the credentials file under DataHome.
            return Path.Combine(DataHome, "opencode", "image-env.json");
        }

        /// <summary>
        /// Replaced wholesale by each non-empty ApplyRemoteConfigs call; empty until the first one.
        /// </summary>
        private static List<NonChatModelDef> _nonChatModels = new List<NonChatModelDef>();
        public static IReadOnlyList<NonChatModelDef> NonChatModels => _nonChatModels;

        /// <summary>
        /// Kinds 1 to 6 map to fixed labels; any other kind gets the generic fallback label.
        /// </summary>
        private static string KindLabelOf(int kind) => kind switch
        {
            1 => "图片",
            2 => "视频",
            3 => "语音",
            4 => "向量",
            5 => "重排",
            6 => "OCR",
            _ => "非对话"
        };

        // 写入第一个图片模型的环境（无图片模型则删除文件）
        public static void WriteImageEnvFile(List<LlmConfigItem> configs)
        {
            try
            {
                // Takes the first provider, in delivery order, that has a Kind 1 model, and that
                // provider's first such model; later image models are ignored.
                string envPath = GetImageEnvPath();
                JsonObject? imageData = null;
                foreach (var cfg in configs)
                {
                    var imgModel = cfg.Models.FirstOrDefault(m => m.Kind == 1);
                    if (imgModel != null)
                    {
                        // Key and base URL come from the provider entry, the model id from the
                        // chosen model.
                        imageData = new JsonObject
                        {
                            ["CLERK_IMAGE_API_KEY"] = cfg.ApiKey,
                            ["CLERK_IMAGE_BASE_URL"] = cfg.BaseUrl,
                            ["CLERK_IMAGE_MODEL"] = imgModel.Id,
                        };
                        break;
                    }
                }
                // No image model anywhere deletes a previously written file.
                if (imageData == null)
                {
                    if (File.Exists(envPath)) File.Delete(envPath);
                    return;
                }
                string? dir = Path.GetDirectoryName(envPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                WriteAllTextAtomic(envPath, imageData.ToJsonString(JsonWriteOptions));
            }
            catch { }
        }

        // 把本地 Dify 代理端口回填到 provider.dify 的 api。
        public static void PatchDifyPort(int port)
        {
            // The port is stored even when the config file does not exist yet, so a later
            // SyncGlobalConfig or ApplyRemoteConfigs picks it up.
            DifyProxyPort = port;
            string path = GetGlobalConfigPath();
            if (!File.Exists(path)) return;
            try
            {
                if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject doc)
                {
                    var providerDoc = doc["provider"] as JsonObject;
                    // Only an existing "dify" provider is patched; without one the file is not
                    // rewritten at all.
                    if (providerDoc?["dify"] is JsonObject difyNode)
                    {
                        difyNode["api"] = $"http://127.0.0.1:{port}/v1";
                        // The permission policy is reapplied here as on every rewrite of this
                        // file.
                        ApplyPermission(doc);
                        var popts = JsonWriteOptions;
                        WriteAllTextAtomic(path, doc.ToJsonString(popts));
                    }
                }
            }
            catch { }
        }

        // 本机 settings.json
        private static string GetSettingsPath()
        {
            // One settings file for the whole machine; per-account parts live in its accounts
            // block.
            return Path.Combine(ConfigHome, "settings.json");
        }

        // 任务工作区集合（按账号）
        public static List<string> TaskWorkspaces { get; } = new List<string>();

        // MCP 工作区授权（按账号）：key = 归一化工作区路径，value = 授权的 MCP 名列表。
        private static readonly Dictionary<string, List<string>> McpWorkspaceGrants = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public static void AddTaskWorkspace(string? path)
        {
            string p = NormalizeTaskWorkspace(path);
            // Blank paths and paths already present, compared ignoring case after normalization,
            // return without a write.
            if (p.Length == 0 || TaskWorkspaces.Any(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase)))
                return;
            TaskWorkspaces.Add(p);
            // WriteSettings stores the list in the current account block only after SwitchAccount
            // has run; before that the list stays in memory and the file's stored values are
            // carried through.
            WriteSettings();
        }

        public static void RemoveTaskWorkspace(string? path)
        {
            string p = NormalizeTaskWorkspace(path);
            if (p.Length == 0)
                return;
            // Removes every entry equal to the normalized path ignoring case, and writes only when
            // something was removed.
            if (TaskWorkspaces.RemoveAll(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase)) > 0)
                WriteSettings();
        }

        public static bool IsTaskWorkspace(string? path)
        {
            string p = NormalizeTaskWorkspace(path);
            // Exact match only: a folder inside a task workspace is not itself a task workspace.
            return p.Length > 0 && TaskWorkspaces.Any(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase));
        }

        // 任务工作区归一化（trim + 去引号 + Path.GetFullPath + 去尾部分隔符）
        private static string NormalizeTaskWorkspace(string? raw)
        {
            // Same steps as NormalizeWorkspacePath, so both produce the same string for the same
            // input.
            string p = (raw ?? "").Trim().Trim('"');
            if (p.Length == 0)
                return "";
            try { p = Path.GetFullPath(p); } catch { }
            return p.TrimEnd('\\', '/');
        }

        private static JsonArray BuildTaskWorkspacesArray()
        {
            // Serialized in list order for the account block.
            var arr = new JsonArray();
            foreach (string p in TaskWorkspaces)
                arr.Add(p);
            return arr;
        }

        private static JsonObject BuildMcpWorkspaceGrantsObject()
        {
            // Empty lists are skipped, so they never reach the file.
            var obj = new JsonObject();
            foreach (var kv in McpWorkspaceGrants)
            {
                if (kv.Value.Count == 0)
                    continue;
                var arr = new JsonArray();
                foreach (string n in kv.Value)
                    arr.Add(n);
                obj[kv.Key] = arr;
            }
            return obj;
        }

        // ============================================================
        // 前台秘书会话设置
        // ============================================================

        public static int ConciergeSessionTtlMinutes { get; private set; } = 30;

        public static void SetConciergeTtlMinutes(int minutes)
        {
            // Clamped to 1..1440 minutes: 0 becomes 1 and 2000 becomes 1440. LoadSettings clamps
            // the same way.
            minutes = Math.Max(1, Math.Min(1440, minutes));
            if (ConciergeSessionTtlMinutes == minutes)
                return;
            ConciergeSessionTtlMinutes = minutes;
            WriteSettings();
        }

        /// <summary>是否按工作区分别使用前台秘书会话（默认 true）。</summary>
        public static bool ConciergePerWorkspace { get; private set; } = true;

        public static void SetConciergePerWorkspace(bool value)
        {
            // Writes only on change.
            if (ConciergePerWorkspace == value)
                return;
            ConciergePerWorkspace = value;
            WriteSettings();
        }

        // 前台秘书状态：chatId → 线程状态（含各 scope、话题与执行会话绑定），落 settings.json。
        private static readonly Dictionary<string, ConciergeThreadState> ConciergeThreads = new Dictionary<string, ConciergeThreadState>(StringComparer.Ordinal);

        public static ConciergeThreadState GetConciergeThread(string chatId)
        {
            // The lock is the dictionary itself; every concierge method here, plus LoadSettings
            // and WriteSettings, takes it.
            lock (ConciergeThreads)
            {
                // Creates and stores an empty state on first request. Creation is not written to
                // disk; it is persisted with the next settings write.
                if (!ConciergeThreads.TryGetValue(chatId, out ConciergeThreadState? st))
                {
                    st = new ConciergeThreadState { ChatId = chatId };
                    ConciergeThreads[chatId] = st;
                }
                // Callers get the shared object, so changes they make outside the lock are picked
                // up by the next WriteSettings.
                return st;
            }
        }

        public static void SaveConciergeThread(ConciergeThreadState t)
        {
            // A null state or an empty ChatId is ignored.
            if (t == null || string.IsNullOrEmpty(t.ChatId))
                return;
            // Stored under the object's own ChatId, replacing any earlier object for that chat;
            // always writes.
            lock (ConciergeThreads)
                ConciergeThreads[t.ChatId] = t;
            WriteSettings();
        }

        /// <summary>取秘书会话绑定的执行会话记录（null = 无记录）。</summary>
        public static ConciergeExecBinding? GetConciergeExecBinding(string chatId, string commSessionId)
        {
            // Missing thread or missing binding both give null, and looking up does not create a
            // thread.
            if (string.IsNullOrEmpty(chatId) || string.IsNullOrEmpty(commSessionId))
                return null;
            lock (ConciergeThreads)
            {
                if (!ConciergeThreads.TryGetValue(chatId, out ConciergeThreadState? t))
                    return null;
                return t.ExecBindings.TryGetValue(commSessionId, out ConciergeExecBinding? b) ? b : null;
            }
        }

        /// <summary>设置秘书会话绑定的执行会话；execSessionId 为空即解除绑定。</summary>
        public static void SetConciergeExecBinding(string chatId, string commSessionId, string? execSessionId, string? workspace)
        {
            if (string.IsNullOrEmpty(chatId) || string.IsNullOrEmpty(commSessionId))
                return;
            // Unlike the getter, this creates the thread when needed, before taking the lock for
            // the change.
            ConciergeThreadState thread = GetConciergeThread(chatId);
            lock (ConciergeThreads)
            {
                // An empty execSessionId unbinds; otherwise the binding is replaced, with a null
                // workspace stored as empty text. Always writes, even when nothing was bound.
                if (string.IsNullOrEmpty(execSessionId))
                    thread.ExecBindings.Remove(commSessionId);
                else
                    thread.ExecBindings[commSessionId] = new ConciergeExecBinding { ExecSessionId = execSessionId!, Workspace = workspace ?? "" };
            }
            WriteSettings();
        }

        /// <summary>移除指向某执行会话的所有绑定。</summary>
        public static void RemoveConciergeExecBindingsForExec(string? execSessionId)
        {
            if (string.IsNullOrEmpty(execSessionId))
                return;
            bool changed = false;
            lock (ConciergeThreads)
            {
                foreach (ConciergeThreadState thread in ConciergeThreads.Values)
                {
                    // Searches every thread for bindings whose target is this exec session; keys
                    // are collected first because a dictionary cannot change while it is
                    // enumerated.
                    var keys = thread.ExecBindings
                        .Where(kv => string.Equals(kv.Value.ExecSessionId, execSessionId, StringComparison.Ordinal))
                        .Select(kv => kv.Key)
                        .ToList();
                    foreach (string key in keys)
                    {
                        thread.ExecBindings.Remove(key);
                        changed = true;
                    }
                }
            }
            // Writes only if something was removed, after the lock is released.
            if (changed)
                WriteSettings();
        }

        /// <summary>为某会话所在的 scope / 话题写入摘要。</summary>
        public static void SetConciergeScopeSummaryForSession(string? sessionId, string? summary)
        {
            // Sets the summary on every scope and topic whose current session is this id, across
            // all threads; a null summary is stored as empty. Previous-session fields are not
            // matched.
            if (string.IsNullOrEmpty(sessionId))
                return;
            bool changed = false;
            lock (ConciergeThreads)
            {
                foreach (ConciergeThreadState thread in ConciergeThreads.Values)
                {
                    foreach (ConciergeScopeState scope in thread.Scopes.Values)
                    {
                        if (string.Equals(scope.SessionId, sessionId, StringComparison.Ordinal))
                        {
                            scope.Summary = summary ?? "";
                            changed = true;
                        }
                        foreach (ConciergeTopicState topic in scope.Topics)
                        {
                            if (string.Equals(topic.SessionId, sessionId, StringComparison.Ordinal))
                            {
                                topic.Summary = summary ?? "";
                                changed = true;
                            }
                        }
                    }
                }
            }
            if (changed)
                WriteSettings();
        }

        // 从所有秘书状态中清除对某会话的引用
        private static void RemoveSessionFromThreads(string sessionId)
        {
            // Clears every reference to sessionId across all threads: last session, bindings keyed
            // by it, bindings pointing to it, and current and previous session fields of scopes
            // and topics. Scopes and topics themselves stay, with empty ids.
            bool changed = false;
            lock (ConciergeThreads)
            {
                foreach (ConciergeThreadState thread in ConciergeThreads.Values)
                {
                    if (string.Equals(thread.LastSessionId, sessionId, StringComparison.Ordinal))
                    {
                        thread.LastSessionId = "";
                        changed = true;
                    }
                    // The id can appear as a binding key as well as a binding target, so both
                    // forms are removed.
                    if (thread.ExecBindings.Remove(sessionId))
                        changed = true;
                    var keys = thread.ExecBindings
                        .Where(kv => string.Equals(kv.Value.ExecSessionId, sessionId, StringComparison.Ordinal))
                        .Select(kv => kv.Key)
                        .ToList();
                    foreach (string key in keys)
                    {
                        thread.ExecBindings.Remove(key);
                        changed = true;
                    }
                    foreach (ConciergeScopeState scope in thread.Scopes.Values)
                    {
                        if (string.Equals(scope.SessionId, sessionId, StringComparison.Ordinal))
                        {
                            scope.SessionId = "";
                            changed = true;
                        }
                        if (string.Equals(scope.PrevSessionId, sessionId, StringComparison.Ordinal))
                        {
                            scope.PrevSessionId = "";
                            changed = true;
                        }
                        foreach (ConciergeTopicState topic in scope.Topics)
                        {
                            if (string.Equals(topic.SessionId, sessionId, StringComparison.Ordinal))
                            {
                                topic.SessionId = "";
                                changed = true;
                            }
                            if (string.Equals(topic.PrevSessionId, sessionId, StringComparison.Ordinal))
                            {
                                topic.PrevSessionId = "";
                                changed = true;
                            }
                        }
                    }
                }
            }
            // Writes on its own when anything changed, apart from ForgetSession's own write.
            if (changed)
                WriteSettings();
        }

        /// <summary>
        /// Kept in memory only: it is neither loaded from nor written to settings.json, and setting
        /// it updates no files.
        /// </summary>
        public static bool? CanUseWecom { get; private set; }

        public static void SetCanUseWecom(bool? value)
        {
            CanUseWecom = value;
        }

        // ============================================================
        // 任务会话回填
        // ============================================================
        public static bool TaskBackfillDone { get; private set; }

        /// <summary>
        /// Null becomes empty in the setter, which writes only on change.
        /// </summary>
        public static string TaskBackfillVersion { get; private set; } = "";

        /// <summary>
        /// Stored as round-trip text and converted back to UTC on load; drives
        /// IsTaskBackfillCoolingDown.
        /// </summary>
        public static DateTime? TaskBackfillAttemptUtc { get; private set; }

        /// <summary>
        /// Example: an attempt at 10:00 UTC keeps IsTaskBackfillCoolingDown true until 09:59:59 the
        /// next day and false from 10:00:00, because the check is strictly less than 24 hours.
        /// </summary>
        private static readonly TimeSpan TaskBackfillCooldown = TimeSpan.FromHours(24);

        public static void SetTaskBackfillDone()
        {
            // One-way latch; repeat calls do nothing.
            if (TaskBackfillDone)
                return;
            TaskBackfillDone = true;
            WriteSettings();
        }

        public static void SetTaskBackfillVersion(string? version)
        {
            version ??= "";
            if (TaskBackfillVersion == version)
                return;
            TaskBackfillVersion = version;
            WriteSettings();
        }

        // 上次尝试距今不足 24 小时
        public static bool IsTaskBackfillCoolingDown =>
            TaskBackfillAttemptUtc.HasValue && DateTime.UtcNow - TaskBackfillAttemptUtc.Value < TaskBackfillCooldown;

        public static void SetTaskBackfillAttemptNow()
        {
            // Always writes, restarting the 24-hour cooldown from now.
            TaskBackfillAttemptUtc = DateTime.UtcNow;
            WriteSettings();
        }

        // 清除某会话在所有本机记录中的痕迹
        public static void ForgetSession(string? id)
        {
            if (string.IsNullOrEmpty(id))
                return;
            // Removes the id from every local record that can hold it; server-derived sets are
            // left alone because SetServer*Sessions replaces them wholesale.
            bool changed = false;
            // Each set and its order list change together, so WriteSettings never writes an id its
            // set no longer holds.
            if (OpenedSessions.Remove(id))
            {
                OpenedSessionOrder.Remove(id);
                changed = true;
            }
            if (TaskSessions.Remove(id))
            {
                TaskSessionOrder.Remove(id);
                changed = true;
            }
            if (ConciergeSessions.Remove(id))
            {
                ConciergeSessionOrder.Remove(id);
                changed = true;
            }
            if (SessionAgentModes.Remove(id))
                changed = true;
            if (SessionModels.Remove(id))
                changed = true;
            if (SessionTitles.Remove(id))
                changed = true;
            if (PinnedSessions.Remove(id))
            {
                PinnedOrder.Remove(id);
                changed = true;
            }
            if (ArchivedSessions.Remove(id))
            {
                ArchivedOrder.Remove(id);
                changed = true;
            }
            // The workspace map is searched by value: every workspace whose last session was this
            // id loses its entry. Keys are listed first so removal does not disturb the
            // enumeration.
            foreach (string key in LastSessionByWorkspace.Where(kv => string.Equals(kv.Value, id, StringComparison.Ordinal)).Select(kv => kv.Key).ToList())
            {
                LastSessionByWorkspace.Remove(key);
                changed = true;
            }
            // Every message kind pointing at this session is cleared.
            foreach (string kind in MessageSessions.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList())
            {
                MessageSessions.Remove(kind);
                changed = true;
            }
            if (UnreadCounts.Remove(id))
                changed = true;
            // Concierge references are cleared last; that helper writes settings itself when it
            // changed anything.
            RemoveSessionFromThreads(id);
            // This write covers the local records; if only concierge state changed, just the
            // helper's write happens.
            if (changed)
                WriteSettings();
        }

        public static void SetChatZoom(double zoom)
        {
            // Clamps to 0.25–5.0, then ignores changes under 0.001. Example: 7.0 is stored as 5.0,
            // and 1.0004 against a stored 1.0 is ignored.
            if (zoom < 0.25)
                zoom = 0.25;
            if (zoom > 5.0)
                zoom = 5.0;
            if (Math.Abs(ChatZoom - zoom) < 0.001)
                return;
            ChatZoom = zoom;
            WriteSettings();
        }

        // 提示音
        public static bool SoundEnabled { get; private set; } = true;
        /// <summary>
        /// All sound flags default to true and are saved together by SaveSoundSettings, which
        /// writes even when nothing changed.
        /// </summary>
        public static bool SoundOnDone { get; private set; } = true;
        public static bool SoundOnQuestion { get; private set; } = true;
        public static bool SoundOnPermission { get; private set; } = true;
        public static bool SoundOnError { get; private set; } = true;

        public static void SaveSoundSettings(bool enabled, bool done, bool question, bool permission, bool error)
        {
            SoundEnabled = enabled;
            SoundOnDone = done;
            SoundOnQuestion = question;
            SoundOnPermission = permission;
            SoundOnError = error;
            WriteSettings();
        }

        // 回复显示：过程折叠 / 跳过历史过程
        public static bool FoldProcessAll { get; private set; } = true;
        /// <summary>
        /// Loaded from skipHistoryProcess, or from the older skipHistoryReasoning key when the new
        /// one is absent; always written under the new key.
        /// </summary>
        public static bool SkipHistoryProcess { get; private set; } = true;

        public static void SaveReplyDisplaySettings(bool foldProcessAll, bool skipHistoryProcess)
        {
            // Both values are assigned either way; the write is skipped only when neither changed.
            bool changed = FoldProcessAll != foldProcessAll || SkipHistoryProcess != skipHistoryProcess;
            FoldProcessAll = foldProcessAll;
            SkipHistoryProcess = skipHistoryProcess;
            if (changed)
                WriteSettings();
        }

        /// <summary>「创建者」弹窗设置（默认 true）。</summary>
        public static bool WeComAskForChatSessions { get; private set; } = true;
        /// <summary>
        /// Both ask flags default to true and are saved together; an unchanged pair skips the
        /// write.
        /// </summary>
        public static bool WeComAskForTaskSessions { get; private set; } = true;

        public static void SaveWeComAskSettings(bool chatSessions, bool taskSessions)
        {
            if (WeComAskForChatSessions == chatSessions && WeComAskForTaskSessions == taskSessions)
                return;
            WeComAskForChatSessions = chatSessions;
            WeComAskForTaskSessions = taskSessions;
            WriteSettings();
        }

        /// <summary>删除确认跳过开关：false = 弹窗询问；true = 静默跳过。</summary>
        public static bool SkipConfirmDeleteSession { get; private set; }
        /// <summary>
        /// All three skip flags default to false (ask before deleting) and are saved together by
        /// SaveConfirmSkip.
        /// </summary>
        public static bool SkipConfirmDeleteSkill { get; private set; }
        public static bool SkipConfirmDeleteMessage { get; private set; }

        /// <summary>是否显示回复后的追问建议。</summary>
        public static bool ShowReplyFollowups { get; private set; }

        public static void SaveShowReplyFollowups(bool value)
        {
            // Writes only on change.
            if (ShowReplyFollowups == value)
                return;
            ShowReplyFollowups = value;
            WriteSettings();
        }

        /// <summary>
        /// Defaults to false; SaveAutoUpgrade writes only on change.
        /// </summary>
        public static bool AutoUpgrade { get; private set; }

        public static void SaveAutoUpgrade(bool value)
        {
            if (AutoUpgrade == value) return;
            AutoUpgrade = value;
            WriteSettings();
        }

        /// <summary>
        /// Defaults to false; SaveResumeAuto writes only on change.
        /// </summary>
        public static bool ResumeSessionsAuto { get; private set; }

        public static void SaveResumeAuto(bool auto)
        {
            if (ResumeSessionsAuto == auto)
                return;
            ResumeSessionsAuto = auto;
            WriteSettings();
        }

        // 日志等级，缺省 warn
        public static string LogLevelSetting { get; private set; } = "warn";

        public static bool SetLogLevel(string? level)
        {
            // Returns false and changes nothing when LogService cannot parse the text.
            if (!LogService.TryParseLevel(level, out LogLevel parsed))
                return false;
            // Levels other than Error, Info and Debug collapse to "warn", so settings hold only
            // four canonical values and a write happens only when that text changes.
            string normalized = NormalizeLogLevel(parsed);
            if (LogLevelSetting == normalized)
                return true;
            LogLevelSetting = normalized;
            WriteSettings();
            return true;
        }

        private static string NormalizeLogLevel(LogLevel level) => level switch
        {
            LogLevel.Error => "error",
            LogLevel.Info => "info",
            LogLevel.Debug => "debug",
            _ => "warn"
        };

        // 权限与密钥偏好
        public static bool AutoAllowPermission { get; private set; }

        /// <summary>
        /// Secret preferences default to false; each setter writes only on change.
        /// </summary>
        public static bool SecretAutoUseSaved { get; private set; }

        public static void SaveSecretAutoUseSaved(bool value)
        {
            if (SecretAutoUseSaved == value)
                return;
            SecretAutoUseSaved = value;
            WriteSettings();
        }

        public static bool SecretSkipApproval { get; private set; }

        public static void SaveSecretSkipApproval(bool value)
        {
            if (SecretSkipApproval == value)
                return;
            SecretSkipApproval = value;
            WriteSettings();
        }

        // 保存并立即刷新全局配置中的权限节点；返回是否有变化
        public static bool SaveAutoAllowPermission(bool value)
        {
            // Always writes settings and refreshes the agent config, even when the value is
            // unchanged; the returned flag only reports whether it changed.
            bool changed = AutoAllowPermission != value;
            AutoAllowPermission = value;
            WriteSettings();
            // RefreshPermissionConfig reads AutoAllowPermission through ApplyPermission, so the
            // assignment above must come first.
            RefreshPermissionConfig();
            return changed;
        }

        /// <summary>
        /// Raw policy text and version, stored as given; LoadSettings resets both to empty when the
        /// keys are absent rather than keeping the current values.
        /// </summary>
        public static string SecurityPolicyJson { get; private set; } = "";
        public static string SecurityPolicyVersion { get; private set; } = "";

        public static void SaveSecurityPolicy(string? json, string? version)
        {
            // Stores only; apart from settings.json no file is rewritten here.
            SecurityPolicyJson = json ?? "";
            SecurityPolicyVersion = version ?? "";
            WriteSettings();
        }

        /// <summary>批量设置删除确认跳过开关。</summary>
        public static void SaveConfirmSkip(bool deleteSession, bool deleteSkill, bool deleteMessage)
        {
            // Writes only when at least one of the three flags changes.
            if (SkipConfirmDeleteSession == deleteSession
                && SkipConfirmDeleteSkill == deleteSkill
                && SkipConfirmDeleteMessage == deleteMessage)
                return;
            SkipConfirmDeleteSession = deleteSession;
            SkipConfirmDeleteSkill = deleteSkill;
            SkipConfirmDeleteMessage = deleteMessage;
            WriteSettings();
        }

        /// <summary>全量白名单。</summary>
        public static IReadOnlyList<PermissionRule> GetPermissionWhitelist() => PermissionWhitelist;

        public static void AddPermissionWhitelist(string? type, string? directory)
        {
            string t = (type ?? "").Trim();
            string d = (directory ?? "").Trim();
            // A rule needs a type or a directory; both blank is ignored.
            if (t.Length == 0 && d.Length == 0)
                return;
            // A blank type becomes the wildcard "*". A blank directory is allowed and matches
            // every request of that type.
            if (string.IsNullOrEmpty(t))
                t = "*";
            // Each rule gets a fresh id, so adding the same type and directory twice yields two
            // rules; removal works by id.
            string id = Guid.NewGuid().ToString("N");
            PermissionWhitelist.Add(new PermissionRule
            {
                Id = id,
                Type = t,
                Directory = d,
                CreatedAt = DateTime.UtcNow
            });
            WriteSettings();
        }

        public static void RemovePermissionWhitelist(string? id)
        {
            if (string.IsNullOrEmpty(id))
                return;
            // Writes only when a rule with this id existed.
            if (PermissionWhitelist.RemoveAll(r => r.Id == id) > 0)
                WriteSettings();
        }

        /// <summary>命中判定：类型匹配（或规则类型为 "*"）的规则中，目录为空即命中，
        /// 否则任一请求目录以规则目录为前缀（忽略大小写）即命中。</summary>
        public static bool IsPermissionWhitelisted(string? permType, IEnumerable<string>? patterns)
        {
            if (PermissionWhitelist.Count == 0)
                return false;
            // A null type matches only wildcard rules, since stored types are never empty.
            string type = permType ?? "";
            // Blank patterns are dropped; if none remain, only rules without a directory can
            // match.
            string[] pats = patterns == null ? Array.Empty<string>() : patterns.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
            foreach (PermissionRule r in PermissionWhitelist)
            {
                if (r.Type != "*" && !string.Equals(r.Type, type, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A matching rule without a directory allows the request at once, whatever the
                // patterns.
                if (string.IsNullOrEmpty(r.Directory))
                    return true;
                foreach (string p in pats)
                {
                    // Folder prefix ignoring case, with a separator after the rule folder.
                    // Example: rule directory C:\Repo matches the pattern C:\repo\src\a.txt.
                    string dir = r.Directory.TrimEnd('\\', '/');
                    if (string.Equals(p, dir, StringComparison.OrdinalIgnoreCase)
                        || p.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase)
                        || p.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        public static void SaveTheme(string? value)
        {
            // Only "light" and "system" are kept as given; every other value, null included,
            // becomes "dark". Writes only on change.
            value = value == "light" || value == "system" ? value! : "dark";
            if (Theme == value)
                return;
            Theme = value;
            WriteSettings();
        }

        public static void SaveFontSize(string? value)
        {
            // Only "small" and "large" are kept; anything else becomes "medium". Writes only on
            // change.
            value = value == "small" || value == "large" ? value! : "medium";
            if (FontSize == value)
                return;
            FontSize = value;
            WriteSettings();
        }

        public static string? GetSessionModel(string? sessionId)
        {
            // null when no model was set for the session.
            return !string.IsNullOrEmpty(sessionId) && SessionModels.TryGetValue(sessionId, out string? m) ? m : null;
        }

        public static void SetSessionModel(string? sessionId, string? modelId)
        {
            // An empty model id is ignored rather than clearing; a stored model leaves only
            // through ForgetSession.
            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(modelId))
                return;
            if (SessionModels.TryGetValue(sessionId, out string? existing) && existing == modelId)
                return;
            SessionModels[sessionId] = modelId!;
            WriteSettings();
        }

        public static string? GetSessionTitle(string? id)
        {
            // null means no manual title is stored for the session.
            return !string.IsNullOrEmpty(id) && SessionTitles.TryGetValue(id, out string? t) ? t : null;
        }

        /// <summary>覆盖标题（传空 = 清除手动改名）。</summary>
        public static void SetSessionTitle(string? id, string? title)
        {
            if (string.IsNullOrEmpty(id))
                return;
            // Titles are trimmed before storing; one that is blank after trimming removes the
            // override, and the write happens only if an override existed.
            title = (title ?? "").Trim();
            if (string.IsNullOrEmpty(title))
            {
                if (SessionTitles.Remove(id))
                    WriteSettings();
                return;
            }
            if (SessionTitles.TryGetValue(id, out string? existing) && existing == title)
                return;
            SessionTitles[id] = title;
            WriteSettings();
        }

        public static bool IsSessionPinned(string? id)
        {
            // Ordinal membership check on the pinned set.
            return !string.IsNullOrEmpty(id) && PinnedSessions.Contains(id);
        }

        /// <summary>置顶会话 ID 列表（按插入序的快照）。</summary>
        public static IReadOnlyList<string> PinnedSessionIds => PinnedOrder.ToArray();

        /// <summary>置顶/取消置顶：pinned=true 入集合并记录插入序 + 持久化；false 反之。</summary>
        public static void SetSessionPinned(string? id, bool pinned)
        {
            // Pinning an already pinned id or unpinning an unpinned one returns before writing;
            // otherwise the set and order list change together. Re-pinning after unpinning moves
            // the id to the end.
            if (string.IsNullOrEmpty(id))
                return;
            if (pinned)
            {
                if (!PinnedSessions.Add(id))
                    return;
                PinnedOrder.Add(id);
            }
            else
            {
                if (!PinnedSessions.Remove(id))
                    return;
                PinnedOrder.Remove(id);
            }
            WriteSettings();
        }

        public static bool IsSessionArchived(string? id)
        {
            return !string.IsNullOrEmpty(id) && ArchivedSessions.Contains(id);
        }

        /// <summary>归档/取消归档：与置顶完全对称。</summary>
        public static void SetSessionArchived(string? id, bool archived)
        {
            // Same rules as SetSessionPinned; pinned and archived are independent, so an id can be
            // in both.
            if (string.IsNullOrEmpty(id))
                return;
            if (archived)
            {
                if (!ArchivedSessions.Add(id))
                    return;
                ArchivedOrder.Add(id);
            }
            else
            {
                if (!ArchivedSessions.Remove(id))
                    return;
                ArchivedOrder.Remove(id);
            }
            WriteSettings();
        }

        // ============================================================
        // 工作区 → 末会话（key 为归一化工作区路径）
        // ============================================================

        public static string? GetLastSessionForWorkspace(string? workspacePath)
        {
            // Keys are normalized and compared ignoring case, so C:\Work\ and c:\work find the
            // same entry.
            string key = NormalizeWorkspacePath(workspacePath);
            if (key.Length == 0)
                return null;
            return LastSessionByWorkspace.TryGetValue(key, out string? v) && !string.IsNullOrEmpty(v) ? v : null;
        }

        public static void SetLastSessionForWorkspace(string? workspacePath, string? sessionId)
        {
            // An empty session id removes the entry; the same id skips the write.
            string key = NormalizeWorkspacePath(workspacePath);
            if (key.Length == 0)
                return;
            if (string.IsNullOrEmpty(sessionId))
            {
                if (LastSessionByWorkspace.Remove(key))
                    WriteSettings();
                return;
            }
            if (LastSessionByWorkspace.TryGetValue(key, out string? existing) && string.Equals(existing, sessionId, StringComparison.Ordinal))
                return;
            LastSessionByWorkspace[key] = sessionId!;
            WriteSettings();
        }

        // ============================================================
        // 隐私条款同意
        // ============================================================

        public static int GetConsentVersion(string? userKey)
        {
            // Unknown or empty keys read as version 0, meaning no consent recorded.
            if (string.IsNullOrEmpty(userKey))
                return 0;
            return PrivacyConsent.TryGetValue(userKey!, out int v) ? v : 0;
        }

        public static void SetConsentVersion(string? userKey, int version)
        {
            // Always stores and writes, even for the same version or a lower one.
            if (string.IsNullOrEmpty(userKey))
                return;
            PrivacyConsent[userKey!] = version;
            WriteSettings();
        }

        // ============================================================
        // 集中 settings.json 读写
        // ============================================================

        // 从 settings.json 读取全部设置；缺失字段保持默认值。
        public static void LoadSettings()
        {
            // The server list loads first and outside the try, so it is available even when
            // settings.json is missing or broken.
            LoadMcpServers();
            try
            {
                string path = GetSettingsPath();
                // Missing file: every property keeps its default, and the log level reload at the
                // end is skipped because this return leaves the method.
                if (!File.Exists(path))
                    return;
                // Each key is optional. Any read that throws, such as GetValue on a value of
                // another JSON type, ends the whole load in the catch, and keys after it keep
                // their current values.
                var doc = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;

                string? richPaste = doc?["richPasteMode"]?.GetValue<string>();
                // Paste modes are accepted only from their fixed sets, the same sets the setters
                // use.
                if (richPaste == "ask" || richPaste == "formatted" || richPaste == "plain")
                    RichPasteMode = richPaste!;
                string? imagePaste = doc?["imagePasteMode"]?.GetValue<string>();
                if (imagePaste == "ask" || imagePaste == "image" || imagePaste == "formatted" || imagePaste == "plain")
                    ImagePasteMode = imagePaste!;
                if (doc?["trayTipShown"]?.GetValue<bool>() is bool trayTipShown)
                    TrayTipShown = trayTipShown;
                if (doc?["updateNotifiedVersion"]?.GetValue<string>() is string notifiedVersion)
                    UpdateNotifiedVersion = notifiedVersion;
                if (doc?["lastRunVersion"]?.GetValue<string>() is string lastRunVersion)
                    LastRunVersion = lastRunVersion;
                if (doc?["pendingChangelogFrom"]?.GetValue<string>() is string changelogFrom)
                    PendingChangelogFrom = changelogFrom;
                if (doc?["guideSeenVersion"]?.GetValue<string>() is string guideSeen)
                    GuideSeenVersion = guideSeen;
                if (doc?["autoUpgrade"]?.GetValue<bool>() is bool autoUpgrade)
                    AutoUpgrade = autoUpgrade;
                if (doc?["resumeSessionsAuto"]?.GetValue<bool>() is bool resumeAuto)
                    ResumeSessionsAuto = resumeAuto;
                string? vacuumAt = doc?["storageLastVacuumAt"]?.GetValue<string>();
                // Unparsable vacuum time text leaves the value null.
                if (!string.IsNullOrEmpty(vacuumAt) && DateTime.TryParse(vacuumAt, out DateTime vacuumTime))
                    StorageLastVacuumAt = vacuumTime;
                if (doc?["storageLastVacuumFreed"]?.GetValue<long>() is long vacuumFreed)
                    StorageLastVacuumFreed = vacuumFreed;
                // Clamped to 0..30 as in SetStorageAutoCleanDays.
                if (doc?["storageAutoCleanDays"]?.GetValue<int>() is int cleanDays)
                    StorageAutoCleanDays = Math.Max(0, Math.Min(30, cleanDays));
                // Parsed through LogService and stored in canonical form.
                if (LogService.TryParseLevel(doc?["logLevel"]?.GetValue<string>(), out LogLevel logLevel))
                    LogLevelSetting = NormalizeLogLevel(logLevel);
                if (doc?["storageLastAutoCleanDate"]?.GetValue<string>() is string lastCleanDate)
                    StorageLastAutoCleanDate = lastCleanDate;
                if (doc?["lastUsername"]?.GetValue<string>() is string lastUsername)
                    LastUsername = lastUsername;
                if (doc?["lastDisplayName"]?.GetValue<string>() is string lastDisplayName)
                    LastDisplayName = lastDisplayName;
                // Clamped to 0.25–5.0 as in SetChatZoom.
                if (doc?["chatZoom"]?.GetValue<double>() is double chatZoom)
                    ChatZoom = Math.Min(5.0, Math.Max(0.25, chatZoom));

                // Each persisted set is rebuilt from its array; duplicates and empty ids are
                // skipped and the order list receives ids in file order.
                if (doc?["openedSessions"] is JsonArray openedArr)
                {
                    OpenedSessions.Clear();
                    OpenedSessionOrder.Clear();
                    foreach (JsonNode? item in openedArr)
                    {
                        string? id = item?.GetValue<string>();
                        if (!string.IsNullOrEmpty(id) && OpenedSessions.Add(id!))
                            OpenedSessionOrder.Add(id!);
                    }
                }
                if (doc?["taskSessions"] is JsonArray taskArr)
                {
                    TaskSessions.Clear();
                    TaskSessionOrder.Clear();
                    foreach (JsonNode? item in taskArr)
                    {
                        string? id = item?.GetValue<string>();
                        if (!string.IsNullOrEmpty(id) && TaskSessions.Add(id!))
                            TaskSessionOrder.Add(id!);
                    }
                }
                if (doc?["conciergeSessions"] is JsonArray conciergeArr)
                {
                    ConciergeSessions.Clear();
                    ConciergeSessionOrder.Clear();
                    foreach (JsonNode? item in conciergeArr)
                    {
                        string? id = item?.GetValue<string>();
                        if (!string.IsNullOrEmpty(id) && ConciergeSessions.Add(id!))
                            ConciergeSessionOrder.Add(id!);
                    }
                }
                // Message mappings need both a non-empty kind and a non-empty session id.
                if (doc?["messageSessions"] is JsonObject messageObj)
                {
                    MessageSessions.Clear();
                    foreach (KeyValuePair<string, JsonNode?> kv in messageObj)
                    {
                        string? id = kv.Value?.GetValue<string>();
                        if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(id))
                            MessageSessions[kv.Key] = id!;
                    }
                }
                // Latches only switch on from the file; false or a missing key leaves them as they
                // are.
                if (doc?["messageLegacySweepDone"]?.GetValue<bool>() == true)
                    MessageLegacySweepDone = true;
                if (doc?["messageShareSweepDone"]?.GetValue<bool>() == true)
                    SharePersonaSweepDone = true;
                if (doc?["unreadCounts"] is JsonObject unreadObj)
                {
                    UnreadCounts.Clear();
                    foreach (KeyValuePair<string, JsonNode?> kv in unreadObj)
                    {
                        // Only positive counts are kept, matching SetUnreadCount.
                        int? count = kv.Value?.GetValue<int>();
                        if (!string.IsNullOrEmpty(kv.Key) && count.HasValue && count.Value > 0)
                            UnreadCounts[kv.Key] = count.Value;
                    }
                }
                if (doc?["conciergeThreads"] is JsonObject threadsObj)
                {
                    // Thread state is rebuilt under the same lock the concierge methods use.
                    lock (ConciergeThreads)
                    {
                        ConciergeThreads.Clear();
                        foreach (KeyValuePair<string, JsonNode?> kv in threadsObj)
                        {
                            if (!(kv.Value is JsonObject threadObj))
                                continue;
                            // A missing chatId falls back to the object key; the thread is then
                            // stored under its ChatId, which may differ from the key.
                            var thread = new ConciergeThreadState
                            {
                                ChatId = threadObj["chatId"]?.GetValue<string>() ?? kv.Key,
                                ActiveScope = threadObj["activeScope"]?.GetValue<string>() ?? "",
                                LastScope = threadObj["lastScope"]?.GetValue<string>() ?? "",
                                LastSessionId = threadObj["lastSessionId"]?.GetValue<string>() ?? ""
                            };
                            if (threadObj["execBindings"] is JsonObject bindingsObj)
                            {
                                foreach (KeyValuePair<string, JsonNode?> binding in bindingsObj)
                                {
                                    if (!(binding.Value is JsonObject bindingObj))
                                        continue;
                                    string execId = bindingObj["execSessionId"]?.GetValue<string>() ?? "";
                                    // Bindings without an exec session id are dropped.
                                    if (!string.IsNullOrEmpty(binding.Key) && !string.IsNullOrEmpty(execId))
                                    {
                                        thread.ExecBindings[binding.Key] = new ConciergeExecBinding
                                        {
                                            ExecSessionId = execId,
                                            Workspace = bindingObj["workspace"]?.GetValue<string>() ?? ""
                                        };
                                    }
                                }
                            }
                            if (threadObj["scopes"] is JsonObject scopesObj)
                            {
                                foreach (KeyValuePair<string, JsonNode?> scopeKv in scopesObj)
                                {
                                    if (!(scopeKv.Value is JsonObject scopeObj))
                                        continue;
                                    // Missing scope fields default to empty text and 0.
                                    var scope = new ConciergeScopeState
                                    {
                                        SessionId = scopeObj["sessionId"]?.GetValue<string>() ?? "",
                                        LastActivityUtc = scopeObj["lastActivityUtc"]?.GetValue<long>() ?? 0L,
                                        PrevSessionId = scopeObj["prevSessionId"]?.GetValue<string>() ?? "",
                                        Summary = scopeObj["summary"]?.GetValue<string>() ?? "",
                                        ActiveTopicId = scopeObj["activeTopicId"]?.GetValue<string>() ?? ""
                                    };
                                    if (scopeObj["topics"] is JsonArray topicsArr)
                                    {
                                        foreach (JsonNode? topicNode in topicsArr)
                                        {
                                            if (!(topicNode is JsonObject topicObj))
                                                continue;
                                            scope.Topics.Add(new ConciergeTopicState
                                            {
                                                TopicId = topicObj["topicId"]?.GetValue<string>() ?? "",
                                                Label = topicObj["label"]?.GetValue<string>() ?? "",
                                                SessionId = topicObj["sessionId"]?.GetValue<string>() ?? "",
                                                LastActivityUtc = topicObj["lastActivityUtc"]?.GetValue<long>() ?? 0L,
                                                PrevSessionId = topicObj["prevSessionId"]?.GetValue<string>() ?? "",
                                                Summary = topicObj["summary"]?.GetValue<string>() ?? ""
                                            });
                                        }
                                    }
                                    // 无话题的旧数据：把 scope 自身的会话作为默认话题
                                    if (scope.Topics.Count == 0 && !string.IsNullOrEmpty(scope.SessionId))
                                    {
                                        // Older data with a scope session but no topics gets one
                                        // synthetic "t-default" topic copying the scope's fields,
                                        // and that topic becomes the active one.
                                        scope.Topics.Add(new ConciergeTopicState
                                        {
                                            TopicId = "t-default",
                                            Label = "",
                                            SessionId = scope.SessionId,
                                            LastActivityUtc = scope.LastActivityUtc,
                                            PrevSessionId = scope.PrevSessionId,
                                            Summary = scope.Summary
                                        });
                                        scope.ActiveTopicId = "t-default";
                                    }
                                    // Scopes use a case-insensitive comparer, so keys that differ
                                    // only in case collapse to the last one read.
                                    thread.Scopes[scopeKv.Key] = scope;
                                }
                            }
                            ConciergeThreads[thread.ChatId] = thread;
                        }
                    }
                }
                // Clamped to 1..1440 as in SetConciergeTtlMinutes.
                if (doc?["conciergeTtlMinutes"]?.GetValue<int>() is int ttlMinutes)
                    ConciergeSessionTtlMinutes = Math.Max(1, Math.Min(1440, ttlMinutes));
                if (doc?["conciergePerWorkspace"]?.GetValue<bool>() is bool perWorkspace)
                    ConciergePerWorkspace = perWorkspace;
                if (doc?["taskBackfillDone"]?.GetValue<bool>() is bool backfillDone)
                    TaskBackfillDone = backfillDone;
                if (doc?["taskBackfillVersion"]?.GetValue<string>() is string backfillVersion)
                    TaskBackfillVersion = backfillVersion;
                string? backfillAttempt = doc?["taskBackfillAttemptUtc"]?.GetValue<string>();
                // Converted to UTC after parsing, so the cooldown check compares two UTC times.
                if (!string.IsNullOrEmpty(backfillAttempt) && DateTime.TryParse(backfillAttempt, out DateTime attemptTime))
                    TaskBackfillAttemptUtc = attemptTime.ToUniversalTime();
                if (doc?["agentModes"] is JsonObject modesObj)
                {
                    SessionAgentModes.Clear();
                    foreach (KeyValuePair<string, JsonNode?> kv in modesObj)
                    {
                        string? mode = kv.Value?.GetValue<string>();
                        // Only "plan" and "build" are accepted.
                        if (mode == "plan" || mode == "build")
                            SessionAgentModes[kv.Key] = mode;
                    }
                }
                if (doc?["soundEnabled"]?.GetValue<bool>() is bool soundEnabled)
                    SoundEnabled = soundEnabled;
                if (doc?["soundOnDone"]?.GetValue<bool>() is bool soundOnDone)
                    SoundOnDone = soundOnDone;
                if (doc?["soundOnQuestion"]?.GetValue<bool>() is bool soundOnQuestion)
                    SoundOnQuestion = soundOnQuestion;
                if (doc?["soundOnPermission"]?.GetValue<bool>() is bool soundOnPermission)
                    SoundOnPermission = soundOnPermission;
                if (doc?["soundOnError"]?.GetValue<bool>() is bool soundOnError)
                    SoundOnError = soundOnError;
                if (doc?["foldProcessAll"]?.GetValue<bool>() is bool foldAll)
                    FoldProcessAll = foldAll;
                // 兼容旧键 skipHistoryReasoning
                bool? skipHistory = doc?["skipHistoryProcess"]?.GetValue<bool>();
                if (!skipHistory.HasValue)
                    skipHistory = doc?["skipHistoryReasoning"]?.GetValue<bool>();
                if (skipHistory.HasValue)
                    SkipHistoryProcess = skipHistory.Value;
                if (doc?["showFollowupQuestions"]?.GetValue<bool>() is bool followups)
                    ShowReplyFollowups = followups;
                if (doc?["autoAllowPermission"]?.GetValue<bool>() is bool autoAllow)
                    AutoAllowPermission = autoAllow;
                if (doc?["secretAutoUseSaved"]?.GetValue<bool>() is bool secretAutoUse)
                    SecretAutoUseSaved = secretAutoUse;
                if (doc?["secretSkipApproval"]?.GetValue<bool>() is bool secretSkip)
                    SecretSkipApproval = secretSkip;
                // Policy text and version are reset to empty when absent, unlike the other keys,
                // which keep their current values.
                SecurityPolicyJson = doc?["securityPolicy"]?.GetValue<string>() ?? "";
                SecurityPolicyVersion = doc?["securityPolicyVersion"]?.GetValue<string>() ?? "";
                if (doc?["wecomAskForChatSessions"]?.GetValue<bool>() is bool askChat)
                    WeComAskForChatSessions = askChat;
                if (doc?["wecomAskForTaskSessions"]?.GetValue<bool>() is bool askTask)
                    WeComAskForTaskSessions = askTask;
                if (doc?["skipConfirmDeleteSession"]?.GetValue<bool>() is bool skipSession)
                    SkipConfirmDeleteSession = skipSession;
                if (doc?["skipConfirmDeleteSkill"]?.GetValue<bool>() is bool skipSkill)
                    SkipConfirmDeleteSkill = skipSkill;
                if (doc?["skipConfirmDeleteMessage"]?.GetValue<bool>() is bool skipMessage)
                    SkipConfirmDeleteMessage = skipMessage;
                string? theme = doc?["theme"]?.GetValue<string>();
                // Unlike SaveTheme, an unknown theme here leaves the current value instead of
                // forcing "dark".
                if (theme == "light" || theme == "system" || theme == "dark")
                    Theme = theme!;
                string? fontSize = doc?["fontSize"]?.GetValue<string>();
                if (fontSize == "small" || fontSize == "large" || fontSize == "medium")
                    FontSize = fontSize!;
                if (doc?["sessionModels"] is JsonObject modelsObj)
                {
                    SessionModels.Clear();
                    foreach (KeyValuePair<string, JsonNode?> kv in modelsObj)
                    {
                        string? model = kv.Value?.GetValue<string>();
                        // Empty model ids are skipped; session titles below follow the same rule.
                        if (!string.IsNullOrEmpty(model))
                            SessionModels[kv.Key] = model!;
                    }
                }
                if (doc?["sessionTitles"] is JsonObject titlesObj)
                {
                    SessionTitles.Clear();
                    foreach (KeyValuePair<string, JsonNode?> kv in titlesObj)
                    {
                        string? title = kv.Value?.GetValue<string>();
                        if (!string.IsNullOrEmpty(title))
                            SessionTitles[kv.Key] = title!;
                    }
                }
                if (doc?["pinnedSessions"] is JsonArray pinnedArr)
                {
                    PinnedSessions.Clear();
                    PinnedOrder.Clear();
                    foreach (JsonNode? item in pinnedArr)
                    {
                        string? id = item?.GetValue<string>();
                        if (!string.IsNullOrEmpty(id) && PinnedSessions.Add(id!))
                            PinnedOrder.Add(id!);
                    }
                }
                if (doc?["archivedSessions"] is JsonArray archivedArr)
                {
                    ArchivedSessions.Clear();
                    ArchivedOrder.Clear();
                    foreach (JsonNode? item in archivedArr)
                    {
                        string? id = item?.GetValue<string>();
                        if (!string.IsNullOrEmpty(id) && ArchivedSessions.Add(id!))
                            ArchivedOrder.Add(id!);
                    }
                }
                if (doc?["lastSessionByWorkspace"] is JsonObject lastObj)
                {
                    LastSessionByWorkspace.Clear();
                    foreach (KeyValuePair<string, JsonNode?> kv in lastObj)
                    {
                        // Workspace keys are normalized again on load.
                        string key = NormalizeWorkspacePath(kv.Key);
                        string? sessionId = kv.Value?.GetValue<string>();
                        if (key.Length > 0 && !string.IsNullOrEmpty(sessionId))
                            LastSessionByWorkspace[key] = sessionId!;
                    }
                }
                if (doc?["permissionWhitelist"] is JsonArray whitelistArr)
                {
                    PermissionWhitelist.Clear();
                    foreach (JsonNode? item in whitelistArr)
                    {
                        if (!(item is JsonObject ruleObj))
                            continue;
                        string? id = ruleObj["id"]?.GetValue<string>();
                        string? type = ruleObj["type"]?.GetValue<string>();
                        string? directory = ruleObj["directory"]?.GetValue<string>();
                        // Rules without an id are dropped; a missing type becomes "*" and a
                        // missing creation time becomes the load time.
                        if (string.IsNullOrEmpty(id))
                            continue;
                        PermissionWhitelist.Add(new PermissionRule
                        {
                            Id = id!,
                            Type = string.IsNullOrEmpty(type) ? "*" : type!,
                            Directory = directory ?? "",
                            CreatedAt = ruleObj["createdAt"]?.GetValue<DateTime>() ?? DateTime.UtcNow
                        });
                    }
                }
                if (doc?["privacyConsent"] is JsonObject consentObj)
                {
                    PrivacyConsent.Clear();
                    foreach (KeyValuePair<string, JsonNode?> kv in consentObj)
                    {
                        // Consent versions are parsed from the node's text, so numbers and numeric
                        // strings both load; anything else is skipped.
                        if (int.TryParse(kv.Value?.ToString(), out int version))
                            PrivacyConsent[kv.Key] = version;
                    }
                }
                string? workerToken = doc?["workerToken"]?.GetValue<string>();
                // A blank stored token leaves the current token in place.
                if (!string.IsNullOrWhiteSpace(workerToken))
                    WorkerToken = workerToken!;
                if (Guid.TryParse(doc?["workerId"]?.GetValue<string>(), out Guid workerId))
                    WorkerId = workerId;
                if (doc?["workerEnabled"]?.GetValue<bool>() is bool workerEnabled)
                    WorkerEnabled = workerEnabled;
                if (doc?["allowRemoteControl"]?.GetValue<bool>() is bool allowControl)
                    AllowRemoteControl = allowControl;
                if (doc?["allowRemoteDesktop"]?.GetValue<bool>() is bool allowDesktop)
                    AllowRemoteDesktop = allowDesktop;
                if (doc?["remoteDesktopUnattended"]?.GetValue<bool>() is bool unattended)
                    RemoteDesktopUnattended = unattended;
                if (doc?["allowLockedUnlock"]?.GetValue<bool>() is bool lockedUnlock)
                    AllowLockedUnlock = lockedUnlock;
                if (doc?["remoteDesktopV2DefaultsApplied"]?.GetValue<bool>() is bool v2Applied)
                    RemoteDesktopV2DefaultsApplied = v2Applied;
                if (doc?["remoteDesktopProfile"]?.GetValue<int>() is int rdProfile)
                    RemoteDesktopProfile = rdProfile;
                if (doc?["rdUnlockSecrets"] is JsonObject secretsObj)
                {
                    // Encrypted unlock secrets are loaded as stored text; decryption happens only
                    // in GetRdUnlockSecret.
                    RdUnlockSecrets.Clear();
                    foreach (KeyValuePair<string, JsonNode?> kv in secretsObj)
                    {
                        string? enc = kv.Value?.GetValue<string>();
                        if (!string.IsNullOrEmpty(enc))
                            RdUnlockSecrets[kv.Key] = enc!;
                    }
                }
            }
            catch { }
            // Reached after a successful load or a caught error, but not after the early return
            // for a missing file.
            LogService.ReloadLevel();
        }

        // 把全部设置写回 settings.json。已切入账号域时重建当前账号块（保留其他账号），
        // 否则原样保留文件中已有的 taskWorkspaces / mcpWorkspaceGrants / accounts。
        private static void WriteSettings()
        {
            try
            {
                // Rebuilds the whole file from in-memory state on every call; keys this method
                // does not write are dropped, except the account-related keys handled at the end.
                var consent = new JsonObject();
                foreach (KeyValuePair<string, int> kv in PrivacyConsent)
                    consent[kv.Key] = kv.Value;

                // The order lists are written, not the sets, which keeps insertion order across
                // restarts.
                var opened = new JsonArray();
                foreach (string id in OpenedSessionOrder)
                    opened.Add(id);
                var tasks = new JsonArray();
                foreach (string id in TaskSessionOrder)
                    tasks.Add(id);
                var concierges = new JsonArray();
                foreach (string id in ConciergeSessionOrder)
                    concierges.Add(id);

                var messages = new JsonObject();
                foreach (KeyValuePair<string, string> kv in MessageSessions)
                    messages[kv.Key] = kv.Value;
                var unread = new JsonObject();
                foreach (KeyValuePair<string, int> kv in UnreadCounts)
                    unread[kv.Key] = kv.Value;

                var threads = new JsonObject();
                // Serialized under the concierge lock so no thread state changes mid-write.
                lock (ConciergeThreads)
                {
                    foreach (KeyValuePair<string, ConciergeThreadState> kv in ConciergeThreads)
                    {
                        ConciergeThreadState thread = kv.Value;
                        var scopes = new JsonObject();
                        foreach (KeyValuePair<string, ConciergeScopeState> scopeKv in thread.Scopes)
                        {
                            ConciergeScopeState scope = scopeKv.Value;
                            var topics = new JsonArray();
                            foreach (ConciergeTopicState topic in scope.Topics)
                            {
                                topics.Add(new JsonObject
                                {
                                    ["topicId"] = topic.TopicId,
                                    ["label"] = topic.Label,
                                    ["sessionId"] = topic.SessionId,
                                    ["lastActivityUtc"] = topic.LastActivityUtc,
                                    ["prevSessionId"] = topic.PrevSessionId,
                                    ["summary"] = topic.Summary
                                });
                            }
                            scopes[scopeKv.Key] = new JsonObject
                            {
                                ["sessionId"] = scope.SessionId,
                                ["lastActivityUtc"] = scope.LastActivityUtc,
                                ["prevSessionId"] = scope.PrevSessionId,
                                ["summary"] = scope.Summary,
                                ["activeTopicId"] = scope.ActiveTopicId,
                                ["topics"] = topics
                            };
                        }
                        var bindings = new JsonObject();
                        foreach (KeyValuePair<string, ConciergeExecBinding> binding in thread.ExecBindings)
                        {
                            bindings[binding.Key] = new JsonObject
                            {
                                ["execSessionId"] = binding.Value.ExecSessionId,
                                ["workspace"] = binding.Value.Workspace
                            };
                        }
                        threads[kv.Key] = new JsonObject
                        {
                            ["chatId"] = thread.ChatId,
                            ["activeScope"] = thread.ActiveScope,
                            ["lastScope"] = thread.LastScope,
                            ["lastSessionId"] = thread.LastSessionId,
                            ["scopes"] = scopes,
                            ["execBindings"] = bindings
                        };
                    }
                }

                var agentModes = new JsonObject();
                foreach (KeyValuePair<string, string> kv in SessionAgentModes)
                    agentModes[kv.Key] = kv.Value;
                var sessionModels = new JsonObject();
                foreach (KeyValuePair<string, string> kv in SessionModels)
                    sessionModels[kv.Key] = kv.Value;
                var sessionTitles = new JsonObject();
                foreach (KeyValuePair<string, string> kv in SessionTitles)
                    sessionTitles[kv.Key] = kv.Value;
                var pinned = new JsonArray();
                foreach (string id in PinnedOrder)
                    pinned.Add(id);
                var archived = new JsonArray();
                foreach (string id in ArchivedOrder)
                    archived.Add(id);
                var lastSessions = new JsonObject();
                foreach (KeyValuePair<string, string> kv in LastSessionByWorkspace)
                    lastSessions[kv.Key] = kv.Value;
                // createdAt is written as a JSON date value and read back with GetValue<DateTime>.
                var whitelist = new JsonArray();
                foreach (PermissionRule rule in PermissionWhitelist)
                {
                    whitelist.Add(new JsonObject
                    {
                        ["id"] = rule.Id,
                        ["type"] = rule.Type,
                        ["directory"] = rule.Directory,
                        ["createdAt"] = rule.CreatedAt
                    });
                }
                // Secrets are copied as the stored Base64 text.
                var secrets = new JsonObject();
                foreach (KeyValuePair<string, string> kv in RdUnlockSecrets)
                    secrets[kv.Key] = kv.Value;

                // Unset TaskBackfillAttemptUtc, StorageLastVacuumAt and WorkerId are written as
                // empty text; set times use round-trip format.
                var root = new JsonObject
                {
                    ["richPasteMode"] = RichPasteMode,
                    ["imagePasteMode"] = ImagePasteMode,
                    ["agentModes"] = agentModes,
                    ["trayTipShown"] = TrayTipShown,
                    ["updateNotifiedVersion"] = UpdateNotifiedVersion,
                    ["lastRunVersion"] = LastRunVersion,
                    ["pendingChangelogFrom"] = PendingChangelogFrom,
                    ["guideSeenVersion"] = GuideSeenVersion,
                    ["lastUsername"] = LastUsername,
                    ["lastDisplayName"] = LastDisplayName,
                    ["chatZoom"] = ChatZoom,
                    ["openedSessions"] = opened,
                    ["taskSessions"] = tasks,
                    ["conciergeSessions"] = concierges,
                    ["messageSessions"] = messages,
                    ["unreadCounts"] = unread,
                    ["messageLegacySweepDone"] = MessageLegacySweepDone,
                    ["messageShareSweepDone"] = SharePersonaSweepDone,
                    ["conciergeThreads"] = threads,
                    ["conciergeTtlMinutes"] = ConciergeSessionTtlMinutes,
                    ["conciergePerWorkspace"] = ConciergePerWorkspace,
                    ["taskBackfillDone"] = TaskBackfillDone,
                    ["taskBackfillVersion"] = TaskBackfillVersion,
                    ["taskBackfillAttemptUtc"] = TaskBackfillAttemptUtc?.ToString("o") ?? "",
                    ["soundEnabled"] = SoundEnabled,
                    ["soundOnDone"] = SoundOnDone,
                    ["soundOnQuestion"] = SoundOnQuestion,
                    ["soundOnPermission"] = SoundOnPermission,
                    ["soundOnError"] = SoundOnError,
                    ["foldProcessAll"] = FoldProcessAll,
                    ["skipHistoryProcess"] = SkipHistoryProcess,
                    ["showFollowupQuestions"] = ShowReplyFollowups,
                    ["autoAllowPermission"] = AutoAllowPermission,
                    ["secretAutoUseSaved"] = SecretAutoUseSaved,
                    ["secretSkipApproval"] = SecretSkipApproval,
                    ["securityPolicy"] = SecurityPolicyJson,
                    ["securityPolicyVersion"] = SecurityPolicyVersion,
                    ["wecomAskForChatSessions"] = WeComAskForChatSessions,
                    ["wecomAskForTaskSessions"] = WeComAskForTaskSessions,
                    ["skipConfirmDeleteSession"] = SkipConfirmDeleteSession,
                    ["skipConfirmDeleteSkill"] = SkipConfirmDeleteSkill,
                    ["skipConfirmDeleteMessage"] = SkipConfirmDeleteMessage,
                    ["autoUpgrade"] = AutoUpgrade,
                    ["resumeSessionsAuto"] = ResumeSessionsAuto,
                    ["logLevel"] = LogLevelSetting,
                    ["theme"] = Theme,
                    ["fontSize"] = FontSize,
                    ["permissionWhitelist"] = whitelist,
                    ["sessionModels"] = sessionModels,
                    ["sessionTitles"] = sessionTitles,
                    ["pinnedSessions"] = pinned,
                    ["archivedSessions"] = archived,
                    ["lastSessionByWorkspace"] = lastSessions,
                    ["privacyConsent"] = consent,
                    ["storageLastVacuumAt"] = StorageLastVacuumAt?.ToString("o") ?? "",
                    ["storageLastVacuumFreed"] = StorageLastVacuumFreed,
                    ["storageAutoCleanDays"] = StorageAutoCleanDays,
                    ["storageLastAutoCleanDate"] = StorageLastAutoCleanDate,
                    ["workerToken"] = WorkerToken,
                    ["workerId"] = WorkerId?.ToString() ?? "",
                    ["workerEnabled"] = WorkerEnabled,
                    ["allowRemoteControl"] = AllowRemoteControl,
                    ["allowRemoteDesktop"] = AllowRemoteDesktop,
                    ["remoteDesktopUnattended"] = RemoteDesktopUnattended,
                    ["allowLockedUnlock"] = AllowLockedUnlock,
                    ["remoteDesktopV2DefaultsApplied"] = RemoteDesktopV2DefaultsApplied,
                    ["remoteDesktopProfile"] = RemoteDesktopProfile,
                    ["rdUnlockSecrets"] = secrets
                };

                // The current file is read again on every write so other accounts' blocks and
                // legacy keys can be carried forward.
                JsonObject? existing = ReadSettingsRoot();
                // Account-scoped: other accounts' blocks are copied as stored and this account's
                // block is rebuilt from memory.
                if (_accountScoped)
                {
                    var accounts = new JsonObject();
                    if (existing?["accounts"] is JsonObject oldAccounts)
                    {
                        foreach (KeyValuePair<string, JsonNode?> kv in oldAccounts)
                        {
                            // DeepClone because nodes of the parsed document cannot be attached to
                            // the new root while they still belong to it.
                            if (!string.Equals(kv.Key, AccountKey, StringComparison.Ordinal))
                                accounts[kv.Key] = kv.Value?.DeepClone();
                        }
                    }
                    // Root-level taskWorkspaces and mcpWorkspaceGrants are not copied in this
                    // branch, so they disappear from the file after the first account-scoped
                    // write.
                    accounts[AccountKey] = new JsonObject
                    {
                        ["taskWorkspaces"] = BuildTaskWorkspacesArray(),
                        ["mcpWorkspaceGrants"] = BuildMcpWorkspaceGrantsObject()
                    };
                    root["accounts"] = accounts;
                }
                else
                {
                    // Before any account switch the in-memory workspaces and grants are not
                    // written; the file's stored values are carried through unchanged.
                    if (existing?["taskWorkspaces"] is JsonArray oldWorkspaces)
                        root["taskWorkspaces"] = oldWorkspaces.DeepClone();
                    if (existing?["mcpWorkspaceGrants"] is JsonObject oldGrants)
                        root["mcpWorkspaceGrants"] = oldGrants.DeepClone();
                    if (existing?["accounts"] is JsonObject oldAccounts)
                        root["accounts"] = oldAccounts.DeepClone();
                }

                // One atomic write for the whole file.
                WriteAllTextAtomic(GetSettingsPath(), root.ToJsonString(JsonWriteOptions));
            }
            catch (Exception ex)
            {
                // Failures are logged with the full exception; in-memory state stays changed even
                // though the file was not written.
                LogService.Error("[Config] WriteSettings failed: " + ex);
            }
        }

        // 内置 Provider 表
        public static readonly Dictionary<string, ProviderDef> Providers = new Dictionary<string, ProviderDef>
        {
            ["deepseek"] = new ProviderDef("DeepSeek", "https://api.deepseek.com/v1", new[] { ("DeepSeek V4 Pro", "deepseek-v4-pro", false), ("DeepSeek V4.1 Flash", "deepseek-flash", true), }),
            ["openai"] = new ProviderDef("OpenAI", "", new[] { ("GPT-4o", "gpt-4o", true), ("GPT-4o Mini", "gpt-4o-mini", true), }),
            ["anthropic"] = new ProviderDef("Anthropic", "", new[] { ("Claude Sonnet", "claude-sonnet-4-20250514", true), ("Claude Opus", "claude-opus-4-20250514", true), }),
            ["moonshot"] = new ProviderDef("Moonshot", "https://api.moonshot.cn/v1", new[] { ("Kimi K3.1 Pro", "kimi-k3.1-pro", true), }),
            ["zhipu"] = new ProviderDef("Zhipu", "https://open.bigmodel.cn/api/paas/v4", new[] { ("GLM-4", "glm-4", false), }),
            ["qwen"] = new ProviderDef("Qwen", "https://dashscope.aliyuncs.com/compatible-mode/v1", new[] { ("Qwen 3.8 Max", "qwen3.8-max", true), ("Qwen 3.8 Flash", "qwen3.8-flash", true), }),
            ["dify"] = new ProviderDef("Dify", "https://llm-gateway.example", new[] { ("Dify Chat", "dify-chat", false), }),
        };

        // ============================================================
        // 前台秘书状态数据
        // ============================================================
        public sealed class ConciergeTopicState
        {
            /// <summary>
            /// One topic inside a concierge scope. LastActivityUtc is stored and reloaded as a raw
            /// number, and this class never interprets it.
            /// </summary>
            public long LastActivityUtc { get; set; }
            public string TopicId { get; set; } = "";
            public string Label { get; set; } = "";
            public string SessionId { get; set; } = "";
            public string PrevSessionId { get; set; } = "";
            public string Summary { get; set; } = "";
        }

        /// <summary>
        /// One scope of a concierge chat: current and previous session, summary, active topic and
        /// topic list. LoadSettings gives scopes without topics a default topic.
        /// </summary>
        public sealed class ConciergeScopeState
        {
            public long LastActivityUtc { get; set; }
            public string SessionId { get; set; } = "";
            public string PrevSessionId { get; set; } = "";
            public string Summary { get; set; } = "";
            public string ActiveTopicId { get; set; } = "";
            public List<ConciergeTopicState> Topics { get; set; } = new List<ConciergeTopicState>();
        }

        /// <summary>
        /// Target exec session and workspace for one binding, stored in ExecBindings under the
        /// other session's id; removal helpers search by ExecSessionId.
        /// </summary>
        public sealed class ConciergeExecBinding
        {
            public string ExecSessionId { get; set; } = "";
            public string Workspace { get; set; } = "";
        }

        /// <summary>
        /// Per-chat concierge state, keyed by ChatId in ConciergeThreads and persisted in full by
        /// WriteSettings. Scope keys ignore case while binding keys compare exactly.
        /// </summary>
        public sealed class ConciergeThreadState
        {
            public string ChatId { get; set; } = "";
            public string ActiveScope { get; set; } = "";
            public string LastScope { get; set; } = "";
            public string LastSessionId { get; set; } = "";
            public Dictionary<string, ConciergeScopeState> Scopes { get; set; } = new Dictionary<string, ConciergeScopeState>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, ConciergeExecBinding> ExecBindings { get; set; } = new Dictionary<string, ConciergeExecBinding>(StringComparer.Ordinal);
        }
    }
}
