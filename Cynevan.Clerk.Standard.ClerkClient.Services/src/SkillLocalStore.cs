/*
 * Manages skill folders under a fixed per-user root, where each subfolder name is a slug and an
 * optional SKILL.md carries a front-matter block with name, description and version.
 * ListLocalSkills merges that front matter with the origin records from SkillSyncStore to derive
 * display names and the modification, market-entry and publish flags. GetDetail builds on
 * ListLocalSkills and adds per-file previews. ZipSkill and ExtractSkill turn a folder into an
 * in-memory zip and back, using forward-slash relative paths. Change detection relies on
 * SkillSyncStore.ComputeHash reading the same folder, so any write through SaveSkillMd or
 * ExtractSkill changes the hash until a new baseline is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>
    /// 本地 skill 文件系统操作：
    /// - 技能根目录固定为 ~/.agents/skills/<slug>/
    /// - ListLocalSkills 扫描所有子目录，支持 include 托管 slug
    /// - Delete 删除整个技能子目录
    /// - ZipSkill/ExtractSkill 打包/解包用于上传市场/同步下载
    /// </summary>
    public static class SkillLocalStore
    {
        /// <summary>
        /// Recomputed on every access from the user profile folder, so every slug path here and in
        /// SkillSyncStore.ComputeHash resolves against the same root.
        /// </summary>
        public static string SkillsRoot
        {
            get
            {
                // 固定为 ~/.agents/skills，与 .claude / .cursor / .codex 解耦
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".agents", "skills");
            }
        }

        /// <summary>
        /// Returns one entry per subfolder, sorted by final display name, or an empty list when the
        /// root folder is missing. Managed slugs are skipped unless includeManaged is true.
        /// IsManaged is still set on every entry, so callers that include managed slugs can tell
        /// them apart.
        /// </summary>
        public static List<LocalSkillInfo> ListLocalSkills(bool includeManaged = false)
        {
            var list = new List<LocalSkillInfo>();
            var root = SkillsRoot;
            if (!Directory.Exists(root)) return list;

            // The origin map is loaded once per call and looked up per slug. A slug with no record
            // leaves origin null, which makes it count as origin self and as modified.
            var origins = SkillSyncStore.Load();

            foreach (var dir in Directory.GetDirectories(root))
            {
                var slug = Path.GetFileName(dir);
                if (!includeManaged && ConfigService.IsManagedSkillSlug(slug)) continue;
                var skillMd = Path.Combine(dir, "SKILL.md");
                var info = new LocalSkillInfo { Slug = slug, Path = dir, Name = slug };
                origins.TryGetValue(slug, out var origin);
                // Origin is normalized to three values: "market" needs an exact case match,
                // "local" matches case-insensitively, and anything else, including a missing
                // record, becomes "self".
                info.Origin = origin?.Origin == "market" ? "market"
                    : string.Equals(origin?.Origin, "local", StringComparison.OrdinalIgnoreCase) ? "local"
                    : "self";
                info.IsLocalOnly = string.Equals(info.Origin, "local", StringComparison.OrdinalIgnoreCase);
                info.MarketStatus = origin?.MarketStatus ?? "";
                info.MarketCategory = origin?.MarketCategory ?? "";
                info.SourceSkillId = origin?.SourceSkillId ?? "";
                info.MarketVersion = origin?.MarketVersion ?? "";
                info.IsManaged = ConfigService.IsManagedSkillSlug(slug);
                info.IsPolicyEnforced = origin?.PolicyMode == 1;
                if (File.Exists(skillMd))
                {
                    info.HasSkillMd = true;
                    // The front-matter name replaces the slug only when it is non-empty.
                    // Description and version are taken as they are, even when empty.
                    var (name, desc, version) = ParseFrontmatter(File.ReadAllText(skillMd));
                    if (!string.IsNullOrEmpty(name)) info.Name = name;
                    info.Description = desc;
                    info.Version = version;
                }
                // A stored DisplayName wins over both the slug and the front-matter name.
                if (!string.IsNullOrWhiteSpace(origin?.DisplayName)) info.Name = origin.DisplayName;
                // 修改检测：基于内容 Hash（仅下载/已同步/已发布的有 hash；本地独有不参与）
                var curHash = origin == null ? "" : SkillSyncStore.ComputeHash(slug);
                // Local-only skills are never reported as modified. Any other skill is modified
                // when it has no record, its stored baseline is empty, or the baseline differs
                // from the current hash. A ComputeHash failure returns empty, so it also reads as
                // modified when a baseline exists.
                info.IsModified = !info.IsLocalOnly && (origin == null || string.IsNullOrEmpty(origin.Hash) || origin.Hash != curHash);
                var ms = info.MarketStatus ?? "";
                var hasEntry = string.Equals(ms, "reviewing", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(ms, "rejected", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(ms, "published", StringComparison.OrdinalIgnoreCase);
                // A market entry exists while the status is reviewing, rejected or published. It
                // also exists for a removed skill of market origin that still carries a source
                // skill id.
                info.HasMarketEntry = hasEntry
                                     || (!string.IsNullOrWhiteSpace(info.SourceSkillId)
                                         && string.Equals(ms, "removed", StringComparison.OrdinalIgnoreCase)
                                         && string.Equals(info.Origin, "market", StringComparison.OrdinalIgnoreCase));
                // Example: status published, market version 1.2, front-matter version 1.10.
                // Version parsing makes 1.10 greater than 1.2, so HasLocalUpdate is true even when
                // the content hash still matches.
                info.HasLocalUpdate = info.HasMarketEntry
                    && (info.IsModified
                        || IsVersionNewer(info.Version, info.MarketVersion));
                // Publishing is allowed only for skills that are neither local-only nor managed,
                // and only when they never had a status, were removed or rejected, or carry a
                // local update over a live entry. A skill under review with no change cannot
                // publish.
                info.CanPublish = !info.IsLocalOnly && !info.IsManaged
                    && (string.IsNullOrEmpty(ms) || string.Equals(ms, "removed", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(ms, "rejected", StringComparison.OrdinalIgnoreCase)
                        || info.HasLocalUpdate);
                // 本地版本：优先展示 frontmatter version（用户写的版本）；无 frontmatter 时退回文件最后写入时间
                info.LocalVersion = !string.IsNullOrWhiteSpace(info.Version) ? info.Version : GetLocalWriteStamp(slug);
                list.Add(info);
            }
            // Sorting uses the default culture-sensitive string comparer on the final Name.
            return list.OrderBy(s => s.Name).ToList();
        }

        /// <summary>比较本地与市场版本：两者都是点分数字版本（如 2026.5.4.1）时按数值比较，否则按序数字符串比较。</summary>
        private static bool IsVersionNewer(string? localVersion, string? marketVersion)
        {
            // A missing version on either side means no update is reported. Example: "2.0" against
            // "10.0" both parse, so 2.0 is not newer. A bare "3" or "v2" does not parse as Version
            // and falls back to ordinal comparison, where "v2" beats "v10" because '2' sorts after
            // '1'.
            if (string.IsNullOrWhiteSpace(localVersion) || string.IsNullOrWhiteSpace(marketVersion)) return false;
            if (Version.TryParse(localVersion.Trim(), out var lv) && Version.TryParse(marketVersion.Trim(), out var mv)) return lv > mv;
            return string.CompareOrdinal(localVersion.Trim(), marketVersion.Trim()) > 0;
        }

        /// <summary>取技能目录下所有文件中最晚的最后修改时间，用作显示用的本地版本戳。</summary>
        public static string GetLocalWriteStamp(string slug)
        {
            try
            {
                var root = Path.Combine(SkillsRoot, slug);
                if (!Directory.Exists(root)) return "";
                // Starting from the folder's own write time means an empty folder still yields a
                // stamp. Each file at any depth can only move the stamp later.
                var latest = Directory.GetLastWriteTime(root);
                foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    var t = File.GetLastWriteTime(f);
                    if (t > latest) latest = t;
                }
                // Local time, in the same yyyyMMdd_HHmmss pattern that
                // SkillSyncStore.NewVersionStamp produces. Any IO error below returns empty.
                return latest.ToString("yyyyMMdd_HHmmss");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Removes the slug folder and everything under it, and does nothing when the folder is
        /// missing. The origin record in SkillSyncStore is left as it is.
        /// </summary>
        public static void Delete(string slug)
        {
            var dir = Path.Combine(SkillsRoot, slug);
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }

        public static bool Exists(string slug)
            => Directory.Exists(Path.Combine(SkillsRoot, slug));

        /// <summary>
        /// Rejects a blank slug, any slug containing "..", a slash, a backslash or a colon, and
        /// blank content, which keeps the file one level under SkillsRoot. Creates the folder if
        /// needed, overwrites SKILL.md as UTF-8 without a byte order mark, and returns the file
        /// path.
        /// </summary>
        public static string SaveSkillMd(string slug, string skillMd)
        {
            if (string.IsNullOrWhiteSpace(slug)) throw new ArgumentException("slug 不能为空", nameof(slug));
            if (slug.Contains("..") || slug.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) throw new ArgumentException("slug 含非法路径字符", nameof(slug));
            if (string.IsNullOrWhiteSpace(skillMd)) throw new ArgumentException("SKILL.md 不能为空", nameof(skillMd));
            var dir = Path.Combine(SkillsRoot, slug);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "SKILL.md");
            File.WriteAllText(path, skillMd, new System.Text.UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Keeps only letters and digits in their original case, so "My Skill-2" becomes
        /// "MySkill2"; letters from any script count. When nothing remains, as with "---", the
        /// result is "skill" plus the first four SHA-256 bytes of the input as eight lowercase hex
        /// characters, which is stable for the same input.
        /// </summary>
        public static string Slugify(string name)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var ch in (name ?? "").Trim())
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            }
            if (sb.Length > 0) return sb.ToString();
            using var sha = System.Security.Cryptography.SHA256.Create();
            var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name ?? ""));
            return "skill" + BitConverter.ToString(bytes, 0, 4).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns null for an empty slug or a missing folder. Name, description and version come
        /// from a full ListLocalSkills pass that includes managed slugs, so they match the list
        /// view. The origin fields are read again from SkillSyncStore.
        /// </summary>
        public static LocalSkillDetail? GetDetail(string slug)
        {
            if (string.IsNullOrEmpty(slug)) return null;
            var skillDir = Path.Combine(SkillsRoot, slug);
            if (!Directory.Exists(skillDir)) return null;

            var info = ListLocalSkills(true).FirstOrDefault(x => x.Slug == slug);
            var origin = SkillSyncStore.Get(slug);
            var detail = new LocalSkillDetail
            {
                Slug = slug,
                Name = info?.Name ?? slug,
                Description = info?.Description ?? "",
                Version = info?.Version ?? "",
                Origin = origin?.Origin == "market" ? "market"
                    : string.Equals(origin?.Origin, "local", StringComparison.OrdinalIgnoreCase) ? "local"
                    : "self",
                MarketStatus = origin?.MarketStatus ?? "",
                MarketCategory = origin?.MarketCategory ?? "",
                SourceSkillId = origin?.SourceSkillId
            };

            foreach (var file in Directory.GetFiles(skillDir, "*", SearchOption.AllDirectories))
            {
                // The relative path uses forward slashes, e.g. refs\a.md under the folder becomes
                // refs/a.md. ZipSkill and ComputeHash name files the same way.
                var rel = file.Substring(skillDir.Length).TrimStart('\\', '/').Replace('\\', '/');
                string content;
                bool binary = false;
                // Each file is read whole. Unreadable files and files flagged by LooksBinary get
                // placeholder text and IsBinary true instead of their contents.
                try
                {
                    var bytes = File.ReadAllBytes(file);
                    if (LooksBinary(bytes))
                    {
                        content = "(二进制文件，无法预览)";
                        binary = true;
                    }
                    else
                    {
                        content = System.Text.Encoding.UTF8.GetString(bytes);
                    }
                }
                catch
                {
                    content = "(二进制文件，无法预览)";
                    binary = true;
                }
                detail.Files.Add(new LocalSkillFile { Name = rel, Content = content, IsBinary = binary });
            }
            // Only the top-level SKILL.md matches the name, and it moves to the front because true
            // sorts first in descending order. All other files follow by case-insensitive path.
            detail.Files = detail.Files
                .OrderByDescending(f => string.Equals(f.Name, "SKILL.md", StringComparison.OrdinalIgnoreCase))
                .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return detail;
        }

        /// <summary>
        /// Inspects at most the first 512 bytes. Any byte below 0x09, zero included, marks the file
        /// as binary, so tab, newline and carriage return pass. Empty input counts as text.
        /// </summary>
        private static bool LooksBinary(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return false;
            int n = Math.Min(bytes.Length, 512);
            for (int i = 0; i < n; i++)
            {
                var b = bytes[i];
                if (b == 0) return true;
                if (b < 0x09) return true;
            }
            return false;
        }

        /// <summary>
        /// Throws DirectoryNotFoundException when the folder is missing. Each file becomes an entry
        /// named by its forward-slash relative path. Empty subfolders are not stored, since only
        /// files are enumerated.
        /// </summary>
        public static byte[] ZipSkill(string slug)
        {
            var skillDir = Path.Combine(SkillsRoot, slug);
            if (!Directory.Exists(skillDir)) throw new DirectoryNotFoundException("Local skill not found: " + slug);
            using var ms = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive finishes the zip, so ToArray has to come after this block.
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var file in Directory.GetFiles(skillDir, "*", SearchOption.AllDirectories))
                {
                    var rel = file.Substring(skillDir.Length).TrimStart('\\', '/').Replace('\\', '/');
                    var entry = archive.CreateEntry(rel);
                    using var src = File.OpenRead(file);
                    using var dst = entry.Open();
                    src.CopyTo(dst);
                }
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Replaces the slug folder wholesale: existing content is deleted before the archive is
        /// even opened. An archive that fails to open or copy therefore leaves the folder empty or
        /// partly filled.
        /// </summary>
        public static void ExtractSkill(byte[] zipBytes, string slug)
        {
            var dir = Path.Combine(SkillsRoot, slug);
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            Directory.CreateDirectory(dir);
            using var ms = new MemoryStream(zipBytes);
            using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
            foreach (var entry in archive.Entries)
            {
                // Entry names are normalized to forward slashes and a leading slash is dropped.
                // Entries containing ".." anywhere, entries still rooted, and empty names are
                // skipped.
                var rel = entry.FullName.Replace('\\', '/');
                if (rel.StartsWith("/")) rel = rel.Substring(1);
                if (rel.Contains("..") || Path.IsPathRooted(rel)) continue;
                if (string.IsNullOrEmpty(rel)) continue;

                // Parent folders are created for nested entries before each file is written.
                // File.Create overwrites a file of the same name.
                var dest = Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
                if (rel.EndsWith("/")) { Directory.CreateDirectory(dest); continue; }
                var parent = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                using var src = entry.Open();
                using var dstFile = File.Create(dest);
                src.CopyTo(dstFile);
            }
        }

        /// <summary>
        /// Reads only the block between the first two lines that are exactly --- after trimming.
        /// Lines before the first --- are ignored, and without a closing --- it reads to the end.
        /// Keys are lowercased and split at the first colon, so "Name: a: b" gives name "a: b". The
        /// first occurrence of each key wins.
        /// </summary>
        public static (string name, string description, string version) ParseFrontmatter(string md)
        {
            var lines = (md ?? "").Replace("\r\n", "\n").Split('\n');
            string name = "", desc = "", version = "";
            bool inFm = false;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line == "---")
                {
                    if (inFm) break;
                    inFm = true;
                    continue;
                }
                if (!inFm) continue;
                var idx = line.IndexOf(':');
                // Skips lines with no colon and lines that start with a colon, which would have an
                // empty key.
                if (idx <= 0) continue;
                var key = line.Substring(0, idx).Trim().ToLowerInvariant();
                var val = line.Substring(idx + 1).Trim();
                if (val.Length >= 2 && val[0] == '\'' && val[val.Length - 1] == '\'')
                {
                    // YAML single-quoted scalar: '' inside stands for a literal '
                    val = val.Substring(1, val.Length - 2).Replace("''", "'");
                }
                else
                {
                    // Otherwise every leading and trailing double quote is removed, with no escape
                    // handling.
                    val = val.Trim('"');
                }
                if (key == "name" && string.IsNullOrEmpty(name)) name = val;
                else if (key == "description" && string.IsNullOrEmpty(desc)) desc = val;
                else if (key == "version" && string.IsNullOrEmpty(version)) version = val;
            }
            return (name, desc, version);
        }

        /// <summary>
        /// Front matter is recognized only when the very first line is --- and a later --- closes
        /// it. Without that, a new block holding just the version, followed by a blank line, is
        /// prepended to the text. Line endings always come back as \n, since CRLF is normalized on
        /// input.
        /// </summary>
        public static string SetFrontmatterVersion(string md, string version)
        {
            var lines = (md ?? "").Replace("\r\n", "\n").Split('\n').ToList();
            int start = -1, end = -1;
            if (lines.Count > 0 && lines[0].Trim() == "---")
            {
                start = 0;
                for (int i = 1; i < lines.Count; i++)
                    if (lines[i].Trim() == "---") { end = i; break; }
            }
            if (start < 0 || end < 0)
            {
                var result = new List<string> { "---", "version: " + version, "---", "" };
                result.AddRange(lines);
                return string.Join("\n", result);
            }
            bool found = false;
            for (int i = start + 1; i < end; i++)
            {
                // The match ignores case and indentation. The replacement line is written
                // unindented with a lowercase key.
                if (lines[i].TrimStart().StartsWith("version:", StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = "version: " + version;
                    found = true;
                    break;
                }
            }
            // With no existing version line, the new one goes directly after the opening ---,
            // ahead of the other keys.
            if (!found) lines.Insert(start + 1, "version: " + version);
            return string.Join("\n", lines);
        }
    }
}
