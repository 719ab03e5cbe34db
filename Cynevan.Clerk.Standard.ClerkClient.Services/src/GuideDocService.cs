/*
 * Keeps one Markdown help guide available from three sources: a copy bundled beside the program, a
 * cached copy in the data folder, and a cloud copy fetched through ClientGuideApiService.
 * GetFullAsync picks which copy wins: the bundled file replaces the cache only when its version
 * sorts higher, and the cloud is asked at most once per 30 minutes. Refreshes run one at a time
 * behind a semaphore. The parsed cache is kept in memory under a lock. ReadAsync and GetTocAsync
 * then split the text on "## " headings to answer section, keyword or overview requests, each with
 * a table of contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class GuideDocService
{
    /// <summary>
    /// Guards only _memory, which both cache reads and cache writes touch.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Lets one caller at a time check the cloud, so concurrent callers wait instead of each
    /// downloading.
    /// </summary>
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);
    private static TokenService? _tokenService;
    private static string _siteUrl = "https://admin.guidehost.example";
    /// <summary>
    /// Parsed copy of the cache file. It is filled on the first successful read or on any save and
    /// is never cleared, so the disk file is read at most once per successful load.
    /// </summary>
    private static GuideDocResult? _memory;
    /// <summary>
    /// Starts at MinValue so the first call never takes the 30-minute shortcut. It is set only
    /// after a cloud check that did not throw, so after a failed check the next call tries again.
    /// </summary>
    private static DateTime _lastRefreshUtc = DateTime.MinValue;
    private static string CacheDir => Path.Combine(ConfigService.DataHome, "guide");
    private static string CacheFile => Path.Combine(CacheDir, "client-guide.md");

    /// <summary>
    /// Until this runs, _tokenService is null and GetFullAsync serves only cached or bundled text.
    /// Because _lastRefreshUtc then never moves, every call goes through RefreshGate.
    /// </summary>
    public static void Initialize(TokenService tokenService, string siteUrl)
    {
        _tokenService = tokenService;
        _siteUrl = (siteUrl ?? "").TrimEnd('/');
    }

    /// <summary>供本机模型和网页助手读取的完整指南，缓存优先。</summary>
    public static async Task<GuideDocResult> GetFullAsync(bool forceRefresh = false)
    {
        var cached = LoadCache();
        var bundledRaw = LoadBundledRaw();
        var bundled = bundledRaw == null ? null : Parse(bundledRaw, "bundled");
        // 随程序分发的离线指南只在版本比缓存新时覆盖缓存，不会被旧版本覆盖。
        // 这样未连云端时仍能读到本版兜底指南。
        if (bundled != null && IsNewerVersion(bundled.Version, cached?.Version))
        {
            SaveCacheRaw(bundledRaw!, "bundled");
            cached = bundled;
        }
        // Fast path: a cached copy within 30 minutes of the last cloud check is returned without
        // waiting on the semaphore.
        if (cached != null && !forceRefresh &&
            DateTime.UtcNow - _lastRefreshUtc < TimeSpan.FromMinutes(30))
            return cached;

        await RefreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Rechecked after the wait because another caller may have refreshed meanwhile. Its
            // save already updated _memory, so LoadCache returns the new copy.
            if (!forceRefresh &&
                DateTime.UtcNow - _lastRefreshUtc < TimeSpan.FromMinutes(30))
            {
                var latest = LoadCache();
                if (latest != null) return latest;
            }
            if (_tokenService != null)
            {
                try
                {
                    var api = new ClientGuideApiService(_tokenService, _siteUrl);
                    var meta = await api.GetMetaAsync().ConfigureAwait(false);
                    var local = cached ?? LoadCache();
                    // A download happens when forced, when no local copy exists, when the local
                    // copy has no version, or when the cloud version sorts higher. For example,
                    // local "1.3" with cloud "1.4" downloads, while cloud "1.3" does not.
                    bool needDownload = forceRefresh || local == null ||
                        string.IsNullOrEmpty(local.Version) ||
                        (meta != null && IsNewerVersion(meta.Version, local.Version));
                    // A missing meta response skips the download even when forceRefresh is set.
                    if (meta != null && needDownload)
                    {
                        var doc = await api.GetAsync().ConfigureAwait(false);
                        if (doc != null && !string.IsNullOrWhiteSpace(doc.Content))
                        {
                            SaveCache(doc);
                            cached = Parse(doc.Content, "cloud");
                        }
                    }
                    _lastRefreshUtc = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    LogService.Warn("[Guide] refresh failed: " + ex.Message);
                }
            }
            if (cached != null) return cached;
            // Covers a bundled file with no version line: IsNewerVersion rejected it above, so
            // cached stayed null, but it is still served here. The error result is used only when
            // no copy exists at all.
            return LoadBundled() ?? new GuideDocResult
            {
                Error = "指南暂时无法加载，请检查网络后重试。",
                Source = "none"
            };
        }
        finally
        {
            RefreshGate.Release();
        }
    }

    public static async Task<string> ReadAsync(string? query, string? section)
    {
        var doc = await GetFullAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(doc.Content))
            return "指南暂时无法加载：" + (string.IsNullOrWhiteSpace(doc.Error) ? "未知原因" : doc.Error);

        var sections = ParseSections(doc.Content);
        var header = string.IsNullOrWhiteSpace(doc.Version) ? "" : $"【指南 v{doc.Version}】\n\n";
        if (!string.IsNullOrWhiteSpace(section))
        {
            // Titles match in either direction, ignoring case. Asking for "安装步骤" finds a section
            // titled "安装", and "安装" finds "安装与升级". The first such section in document order wins.
            // Empty titles were removed in ParseSections; without that, IndexOf of an empty string
            // returns 0 and every request would match.
            var got = sections.FirstOrDefault(s =>
                s.Title.IndexOf(section.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                section.Trim().IndexOf(s.Title, StringComparison.OrdinalIgnoreCase) >= 0);
            return got != null
                ? header + got.Render()
                : header + "指南中没有找到“" + section.Trim() + "”这一节。\n\n" + BuildToc(sections);
        }
        if (!string.IsNullOrWhiteSpace(query))
        {
            // At most three sections come back, each body cut to 1800 characters.
            var matches = Search(sections, query!.Trim());
            if (matches.Count == 0)
                return header + "指南中没有找到与“" + query.Trim() + "”相关的内容。\n\n" + BuildToc(sections);
            var sb = new StringBuilder(header);
            sb.AppendLine("与“" + query.Trim() + "”最相关的章节：");
            sb.AppendLine();
            foreach (var m in matches)
            {
                sb.AppendLine("### " + m.Title);
                sb.AppendLine();
                sb.AppendLine(Trim(m.Body, 1800));
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        // 不带关键词时给概览和目录。
        var overview = Trim(doc.Content, 700);
        // With neither section nor query, the reply is the first 700 characters of the guide
        // followed by the table of contents.
        return header + overview + "\n\n---\n\n" + BuildToc(sections);
    }

    public static async Task<string> GetTocAsync()
    {
        var doc = await GetFullAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(doc.Content)) return "指南暂时无法加载。";
        return (string.IsNullOrWhiteSpace(doc.Version) ? "" : $"【指南 v{doc.Version}】\n\n")
            + BuildToc(ParseSections(doc.Content));
    }

    /// <summary>
    /// Scores each section by term hits, ignoring case: 12 for a hit in the title and 2 for a hit
    /// in the body. Because Body begins with its own "## " heading line, a title hit also counts as
    /// a body hit. For the query "登录 失败", a section titled "登录" whose text also mentions 失败 scores
    /// 12+2+2=16. OrderByDescending is stable, so tied sections keep document order.
    /// </summary>
    private static List<GuideSection> Search(List<GuideSection> sections, string query)
    {
        // Splits on whitespace and on both ASCII and full-width punctuation, so "登录，失败" yields two
        // terms.
        var parts = query.Split(new[] { ' ', '\t', '\r', '\n', '，', '。', '、', ',', '.', '?', '？' },
            StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length > 0).ToArray();
        if (parts.Length == 0) return new List<GuideSection>();
        var scored = new List<(GuideSection S, int Score)>();
        foreach (var s in sections)
        {
            var title = s.Title.ToLowerInvariant();
            var body = s.Body.ToLowerInvariant();
            int score = 0;
            foreach (var raw in parts)
            {
                var term = raw.ToLowerInvariant();
                if (title.Contains(term)) score += 12;
                if (body.Contains(term)) score += 2;
            }
            if (score > 0) scored.Add((s, score));
        }
        return scored.OrderByDescending(x => x.Score).Take(3).Select(x => x.S).ToList();
    }

    private sealed class GuideSection
    {
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        /// <summary>
        /// Rebuilt from Body on each access. It collects only "### " lines, which are the
        /// subheadings shown in the table of contents.
        /// </summary>
        public List<string> SubTitles
        {
            get
            {
                var list = new List<string>();
                foreach (var line in Body.Replace("\r\n", "\n").Split('\n'))
                    if (line.StartsWith("### ", StringComparison.Ordinal))
                        list.Add(line.Substring(4).Trim());
                return list;
            }
        }

        public string Render() => Body.Trim();
    }

    /// <summary>
    /// Lines before the first "## " heading belong to no section and are dropped. A "### " line
    /// never starts a section, because its third character is '#', not a space.
    /// </summary>
    private static List<GuideSection> ParseSections(string content)
    {
        var list = new List<GuideSection>();
        GuideSection? cur = null;
        foreach (var raw in (content ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            if (raw.StartsWith("## ", StringComparison.Ordinal))
            {
                if (cur != null) list.Add(cur);
                var title = raw.Substring(3).Trim();
                // The heading line is kept as the first line of Body, so Render and search results
                // show the heading itself.
                cur = new GuideSection { Title = title, Body = raw };
            }
            else if (cur != null)
                cur.Body += "\n" + raw;
        }
        if (cur != null) list.Add(cur);
        return list.Where(s => !string.IsNullOrWhiteSpace(s.Title)).ToList();
    }

    /// <summary>
    /// Caps the table at 80 sections with 12 subheadings each, which bounds reply size for long
    /// guides.
    /// </summary>
    private static string BuildToc(List<GuideSection> sections)
    {
        var sb = new StringBuilder("## 目录\n\n");
        foreach (var s in sections.Take(80))
        {
            sb.AppendLine("- " + s.Title);
            foreach (var sub in s.SubTitles.Take(12))
                sb.AppendLine("  - " + sub);
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns the memory copy first. Otherwise it parses the file, tagged "cache", and remembers
    /// it. A read failure is logged and treated as no cache.
    /// </summary>
    private static GuideDocResult? LoadCache()
    {
        lock (Gate) { if (_memory != null) return _memory; }
        if (!File.Exists(CacheFile)) return null;
        try
        {
            var raw = File.ReadAllText(CacheFile, Encoding.UTF8);
            var doc = Parse(raw, "cache");
            lock (Gate) { _memory = doc; }
            return doc;
        }
        catch (Exception ex)
        {
            LogService.Warn("[Guide] read cache failed: " + ex.Message);
            return null;
        }
    }

    private static string? LoadBundledRaw()
    {
        try
        {
            // The bundled guide is expected at guide/client-guide.md under the program's base
            // directory.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "guide", "client-guide.md");
            if (!File.Exists(path)) return null;
            return File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            LogService.Warn("[Guide] read bundled failed: " + ex.Message);
            return null;
        }
    }

    private static GuideDocResult? LoadBundled()
    {
        var raw = LoadBundledRaw();
        return raw != null ? Parse(raw, "bundled") : null;
    }

    /// <summary>比较两份文档的版本字符串（点分版本按数值，否则按序号），避免旧版反向覆盖缓存。</summary>
    private static bool IsNewerVersion(string? candidate, string? current)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        if (string.IsNullOrWhiteSpace(current)) return true;
        if (Version.TryParse(candidate!.Trim(), out var cv) && Version.TryParse(current!.Trim(), out var v)) return cv > v;
        return string.CompareOrdinal(candidate!.Trim(), current!.Trim()) > 0;
    }

    private static void SaveCache(ClientGuideDoc doc) => SaveCacheRaw(doc.Content ?? "", "cloud");

    /// <summary>先写同目录的临时文件再替换缓存，避免读到半截 Markdown。</summary>
    private static void SaveCacheRaw(string raw, string source)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            var tmp = CacheFile + ".tmp";
            File.WriteAllText(tmp, raw ?? "", new UTF8Encoding(false));
            // On .NET Framework, File.Move throws when the target exists, so the old cache is
            // deleted first.
            if (File.Exists(CacheFile)) File.Delete(CacheFile);
            File.Move(tmp, CacheFile);
            // _memory gets the caller's source label, so later LoadCache calls report "bundled" or
            // "cloud" rather than "cache". Any failure is logged, and both the file and _memory
            // then keep their previous state.
            lock (Gate) { _memory = Parse(raw ?? "", source); }
        }
        catch (Exception ex)
        {
            LogService.Warn("[Guide] write cache failed: " + ex.Message);
        }
    }

    private static GuideDocResult Parse(string raw, string source)
    {
        var (version, updatedAt, content) = ParseFrontMatter(raw);
        return new GuideDocResult
        {
            Version = version,
            UpdatedAt = updatedAt,
            Content = content,
            Source = source
        };
    }

    /// <summary>解析离线文件顶部的 --- 元信息块（version / updatedAt），返回去掉元信息后的正文。</summary>
    private static (string, string, string) ParseFrontMatter(string raw)
    {
        string version = "", updatedAt = "";
        var content = raw ?? "";
        if (content.StartsWith("---", StringComparison.Ordinal))
        {
            var end = content.IndexOf("\n---", 3, StringComparison.Ordinal);
            if (end > 0)
            {
                foreach (var line in content.Substring(3, end - 3).Replace("\r\n", "\n").Split('\n'))
                {
                    // Splits at the first colon only, so "updatedAt: 12:30" keeps "12:30". Lines
                    // without a colon, or starting with one, are skipped.
                    var i = line.IndexOf(':');
                    if (i <= 0) continue;
                    var k = line.Substring(0, i).Trim();
                    var v = line.Substring(i + 1).Trim().Trim('"', '\'');
                    if (k.Equals("version", StringComparison.OrdinalIgnoreCase)) version = v;
                    else if (k.Equals("updatedAt", StringComparison.OrdinalIgnoreCase)) updatedAt = v;
                }
                content = content.Substring(end + 4);
            }
        }
        return (version, updatedAt, content.TrimStart('\r', '\n'));
    }

    private static string Trim(string text, int max)
    {
        // Text within the limit is returned as is. A 2000-character body with max 1800 keeps its
        // first 1800 characters, with trailing whitespace removed, then the truncation notice.
        if (string.IsNullOrEmpty(text) || text.Length <= max) return text ?? "";
        return text.Substring(0, max).TrimEnd() + "\n…（内容较长，已截断）";
    }
}
