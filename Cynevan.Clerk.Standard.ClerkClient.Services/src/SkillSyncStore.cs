/*
 * Keeps per-slug origin records in a skills.json file under ConfigService.DataHome, with a
 * separate cursor file next to it. Every accessor reloads the whole map from disk, and every
 * change writes the whole map back. Read and write errors are swallowed, giving an empty map, a
 * zero cursor or a silent no-op. MarkMarket, MarkLocal and SetPolicyMode store a content baseline
 * from ComputeHash, which SkillLocalStore.ListLocalSkills compares against to flag modifications,
 * so they must run after the folder contents are final.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>技能来源与市场同步元数据</summary>
    public class SkillOriginInfo
    {
        /// <summary>
        /// Defaults to "self". Readers treat an exact "market" and a case-insensitive "local"
        /// specially, and any other value behaves as self.
        /// </summary>
        public string Origin { get; set; } = "self";
        public string? SourceSkillId { get; set; }
        public string? SourceSlug { get; set; }
        public string? Hash { get; set; }
        public DateTime? SyncedAt { get; set; }
        public string? MarketStatus { get; set; }
        public string? MarketCategory { get; set; }
        public string? MarketVersion { get; set; }
        public string? DisplayName { get; set; }
        /// <summary>
        /// Only the value 1 counts as enforced in IsPolicyEnforced and ListLocalSkills; null and
        /// any other number do not.
        /// </summary>
        public int? PolicyMode { get; set; }
    }

    /// <summary>
    /// 技能本地元数据（存放在 <see cref="ConfigService.DataHome"/>/skills.json）：
    /// - Origin="market"：从市场下载 / 已发布 / 已同步；修改检测基于 Hash（下载后未改不报更新）
    /// - Origin="local"  ：本地独立技能（创建 / 本地导入）
    /// - Origin="self"   ：默认来源，内容基线同样用 Hash
    /// SyncedAt 是导入/发布/同步时间戳，不用于修改检测。
    /// </summary>
    public static class SkillSyncStore
    {
        /// <summary>
        /// skills.json holds the origin map keyed by slug, while skill-sync.json holds only the
        /// cursor.
        /// </summary>
        private static string FilePath => Path.Combine(ConfigService.DataHome, "skills.json");
        private static string CursorPath => Path.Combine(ConfigService.DataHome, "skill-sync.json");

        /// <summary>本地还没拉过市场状态时，游标为 0。</summary>
        public static long GetCursor()
        {
            // A missing file, a missing cursor property, bad JSON or a non-integer value all give
            // 0.
            try
            {
                if (!File.Exists(CursorPath)) return 0;
                using var doc = JsonDocument.Parse(File.ReadAllText(CursorPath));
                return doc.RootElement.TryGetProperty("cursor", out var c) ? c.GetInt64() : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Writes an indented object with a single cursor property, creating DataHome first. A
        /// failed write is ignored, so the next GetCursor may return an older value.
        /// </summary>
        public static void SetCursor(long seq)
        {
            try
            {
                Directory.CreateDirectory(ConfigService.DataHome);
                var json = JsonSerializer.Serialize(new { cursor = seq },
                    new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(CursorPath, json);
            }
            catch { }
        }

        /// <summary>加载本地技能索引</summary>
        public static Dictionary<string, SkillOriginInfo> Load() => LoadForWrite() ?? new Dictionary<string, SkillOriginInfo>();

        /// <summary>Reads the index; null when an existing file cannot be read or parsed.</summary>
        private static Dictionary<string, SkillOriginInfo>? LoadForWrite()
        {
            try
            {
                if (!File.Exists(FilePath)) return new Dictionary<string, SkillOriginInfo>();
                var json = File.ReadAllText(FilePath);
                // Deserialized without options, so property names must match the PascalCase names
                // Save writes. The resulting dictionary compares keys case-sensitively, so slugs
                // that differ only in case are separate entries.
                return JsonSerializer.Deserialize<Dictionary<string, SkillOriginInfo>>(json) ?? new();
            }
            catch { return null; }
        }

        /// <summary>保存本地技能索引</summary>
        public static void Save(Dictionary<string, SkillOriginInfo> map)
        {
            try
            {
                Directory.CreateDirectory(ConfigService.DataHome);
                var json = JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }

        public static SkillOriginInfo? Get(string slug)
        {
            // Reads the whole file for a single lookup. The returned object is detached, so
            // changes to it reach disk only through Set.
            return Load().TryGetValue(slug, out var info) ? info : null;
        }

        public static void Set(string slug, SkillOriginInfo info)
        {
            var map = LoadForWrite();
            if (map == null) return;
            map[slug] = info;
            Save(map);
        }

        public static void Remove(string slug)
        {
            var map = Load();
            // The file is rewritten only when the slug was actually present.
            if (map.Remove(slug)) Save(map);
        }

        /// <summary>根据 SourceSkillId 反查本地 slug</summary>
        public static string? FindSlugBySourceSkillId(string sourceSkillId)
        {
            // Scans every record and matches the id case-insensitively. If several slugs share an
            // id, the first in dictionary order wins.
            if (string.IsNullOrEmpty(sourceSkillId)) return null;
            foreach (var kv in Load())
            {
                if (string.Equals(kv.Value?.SourceSkillId, sourceSkillId, StringComparison.OrdinalIgnoreCase))
                    return kv.Key;
            }
            return null;
        }

        /// <summary>标记为已从市场同步（market，全员可见的网络技能）</summary>
        public static void MarkMarket(string slug, string? sourceSkillId, string? sourceSlug, string? displayName = null, int? policyMode = null, string? category = null, string? version = null)
        {
            // Replaces the record instead of merging. Source fields are overwritten, the status
            // becomes published, and the hash baseline is recomputed. Display name, category and
            // version keep their old values only when the new argument is null or blank; policy
            // mode keeps its old value only when the argument is null.
            var old = Get(slug);
            Set(slug, new SkillOriginInfo
            {
                Origin = "market",
                SourceSkillId = sourceSkillId,
                SourceSlug = sourceSlug,
                // 基线 = 当前内容（装下来 / 同步下来即与市场一致，未改之前不会报更新）
                Hash = ComputeHash(slug),
                SyncedAt = DateTime.UtcNow,
                DisplayName = !string.IsNullOrWhiteSpace(displayName) ? displayName : old?.DisplayName,
                PolicyMode = policyMode ?? old?.PolicyMode,
                MarketStatus = "published",
                MarketCategory = !string.IsNullOrWhiteSpace(category) ? category : old?.MarketCategory,
                MarketVersion = !string.IsNullOrWhiteSpace(version) ? version : old?.MarketVersion,
            });
        }

        /// <summary>更新市场审核状态（reviewing/published/rejected/removed）</summary>
        public static void SetMarketStatus(string slug, string? status)
        {
            // Does nothing when the slug has no record or the status already matches ignoring
            // case, so the file is not rewritten in that case.
            var info = Get(slug);
            if (info == null) return;
            if (string.Equals(info.MarketStatus, status, StringComparison.OrdinalIgnoreCase)) return;
            info.MarketStatus = status;
            Set(slug, info);
        }

        public static void SetPolicyMode(string slug, int? mode)
        {
            var info = Get(slug);
            // Without a record, a self-origin record is created with the current hash as its
            // baseline, so setting a policy also starts change tracking.
            if (info == null)
            {
                info = new SkillOriginInfo
                {
                    Origin = "self",
                    Hash = ComputeHash(slug),
                    SyncedAt = DateTime.UtcNow,
                };
            }
            info.PolicyMode = mode;
            Set(slug, info);
        }

        public static bool IsPolicyEnforced(string slug)
        {
            var info = Get(slug);
            return info?.PolicyMode == 1;
        }

        /// <summary>标记为本地独立技能（不参与市场同步）。已存在同 slug 的其他来源会被覆盖。</summary>
        public static void MarkLocal(string slug, string? displayName = null)
        {
            // An empty slug is ignored. Market fields, source ids and policy mode are dropped;
            // only DisplayName carries over from an older record, and only when no new name is
            // given.
            if (string.IsNullOrEmpty(slug)) return;
            var old = Get(slug);
            Set(slug, new SkillOriginInfo
            {
                Origin = "local",
                // 本地独有技能不参与市场同步，哈希只用于"修改检测"。
                Hash = ComputeHash(slug),
                SyncedAt = DateTime.UtcNow,
                DisplayName = !string.IsNullOrWhiteSpace(displayName) ? displayName : old?.DisplayName,
            });
        }

        public static bool IsLocalOnly(string slug)
        {
            var info = Get(slug);
            return string.Equals(info?.Origin, "local", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>生成一个新的时间戳版本号（用于本地独立技能的更新标记）</summary>
        public static string NewVersionStamp()
        {
            // Uses local time in the same pattern as SkillLocalStore.GetLocalWriteStamp.
            return DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }

        /// <summary>
        /// 计算某技能目录内全部文件的组合内容哈希（用于变更检测）：
        /// 按相对路径排序后，逐文件拼接 "路径 + 分隔符 + 内容 + 分隔符"，最后取 SHA256（十六进制小写）。
        /// </summary>
        public static string ComputeHash(string slug)
        {
            // Returns empty when the folder is missing or any file fails to read. Example: files
            // b.txt and a/x.md sort ordinally into a/x.md, then b.txt. The bytes hashed are
            // a/x.md, 0, its content, 0, b.txt, 0, its content, 0, and the single SHA-256 result
            // is rendered as 64 lowercase hex characters.
            try
            {
                var dir = Path.Combine(SkillLocalStore.SkillsRoot, slug);
                if (!Directory.Exists(dir)) return "";
                var entries = new List<(string rel, byte[] content)>();
                foreach (var file in Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories))
                {
                    var rel = file.Substring(dir.Length).TrimStart('\\', '/').Replace('\\', '/');
                    entries.Add((rel, File.ReadAllBytes(file)));
                }
                // Ordinal 排序，保证 rel 大小写敏感时确定性一致（避免大小写敏感文件系统上哈希飘移）
                entries.Sort((a, b) => string.CompareOrdinal(a.rel, b.rel));
                using var sha = SHA256.Create();
                using var ms = new MemoryStream();
                foreach (var (rel, content) in entries)
                {
                    var relBytes = Encoding.UTF8.GetBytes(rel);
                    ms.Write(relBytes, 0, relBytes.Length);
                    // The zero bytes separate each path from its content and each file from the
                    // next. Renaming a file or moving bytes between a name and its content
                    // therefore changes the hash.
                    ms.WriteByte(0);
                    if (content.Length > 0) ms.Write(content, 0, content.Length);
                    ms.WriteByte(0);
                }
                var hash = sha.ComputeHash(ms.ToArray());
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
            catch { return ""; }
        }
    }
}
