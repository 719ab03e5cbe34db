/*
 * Keeps copies of the helper server in per-version folders and decides which one to run.
 * GetLatestAsync asks the release API for the newest release for a platform. If that fails, it
 * falls back to a static JSON listing on Windows. EnsureAsync downloads that release into
 * ServerRoot/<version>, checks its SHA-256 while streaming and writes a manifest beside the
 * executable. IsServerPresent and FindLatestLocal use the executable and manifest to decide what
 * is installed, and PruneOldVersions trims old folders. Every path helper reads the platform
 * service, so none of this may run before the app registers it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public static class ServerProvisioner
    {
        // In test mode the release lookup follows CLERK_SITE_URL, as the sign-in does.
        public static string SiteUrl => ConfigService.TestMode && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CLERK_SITE_URL"))
            ? Environment.GetEnvironmentVariable("CLERK_SITE_URL").TrimEnd('/')
            : "https://release-site.example";

        /// <summary>
        /// Layout root: each version gets ServerRoot/&lt;version&gt;/, holding the executable named
        /// by the platform service and server-manifest.json.
        /// </summary>
        public static string ServerRoot => Path.Combine(ClerkServices.AppPaths.RootDir, "server");

        public static string GetExePath(string version)
        {
            return Path.Combine(ServerRoot, version, Runtime.ServerExeName);
        }

        /// <summary>
        /// Copies an executable with the legacy name to the current name inside the same version
        /// folder, so the presence checks find it. It never overwrites an existing target and
        /// swallows any IO error.
        /// </summary>
        private static void MigrateLegacyExeIfNeeded(string version)
        {
            try
            {
                var targetPath = GetExePath(version);
                if (File.Exists(targetPath)) return;
                // 旧文件名在 Windows 上叫 clerk-server.exe，其他平台叫 clerk-server，
                // 都是从前的版本残留；统一迁移到新命名。
                var legacyName = Runtime.IsWindows ? "clerk-server.exe" : "clerk-server";
                var legacyPath = Path.Combine(ServerRoot, version, legacyName);
                if (!File.Exists(legacyPath)) return;
                File.Copy(legacyPath, targetPath, overwrite: false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolved on every access, and throws until the app has registered its IRuntimePlatform,
        /// so GetExePath and everything built on it must only run after that registration.
        /// </summary>
        private static Cynevan.Clerk.Standard.ClerkClient.Abstractions.IRuntimePlatform Runtime =>
            Cynevan.Clerk.Standard.ClerkClient.ClerkServices.RuntimePlatform
            ?? throw new PlatformNotSupportedException("IRuntimePlatform not registered: call sites must run after the app registered its platform implementation.");

        public static string GetManifestPath(string version)
        {
            return Path.Combine(ServerRoot, version, "server-manifest.json");
        }

        public static async Task<ServerReleaseInfo?> GetLatestAsync(string? platform = null)
        {
            // 统一走正式 API，按客户端平台下发正确的二进制（client 本身跨平台，
            // 这里必须按 platform 要平台化产物；旧版 static manifest 只回传 win 的会把客户端下到 win 版）。
            // API 不可用时再退到 static manifest 兜底（此时通常也只有 win 版）。
            var fromApi = await GetLatestFromApiAsync(platform);
            // A null from the API stands for any failure (timeout, non-success status, bad JSON or
            // a missing version), not only for "no release".
            if (fromApi != null) return fromApi;
            return await GetLatestFromStaticManifestAsync(platform);
        }

        private static async Task<ServerReleaseInfo?> GetLatestFromApiAsync(string? platform)
        {
            try
            {
                using var http = new HttpClient();
                // The 5 second timeout, like every other exception here, ends in the catch below
                // and returns null, so GetLatestAsync can fall back.
                http.Timeout = TimeSpan.FromSeconds(5);
                var url = SiteUrl + "/api/clerk-server-releases/latest";
                if (!string.IsNullOrWhiteSpace(platform))
                {
                    url += "?platform=" + Uri.EscapeDataString(platform);
                }
                var resp = await http.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return null;
                var json = await resp.Content.ReadAsStringAsync();
                var node = JsonNode.Parse(json);
                return ParseRelease(node);
            }
            catch
            {
                return null;
            }
        }

        private static async Task<ServerReleaseInfo?> GetLatestFromStaticManifestAsync(string? platform)
        {
            try
            {
                if (!Runtime.IsWindows) return null;
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(5);
                var resp = await http.GetAsync(SiteUrl + "/downloads/clerk-server/latest.json");
                if (!resp.IsSuccessStatusCode) return null;
                var json = await resp.Content.ReadAsStringAsync();
                var root = JsonNode.Parse(json);
                // An empty platform defaults to "win-x64"; otherwise the key is trimmed and
                // lowercased, so " Win-X64 " reads platforms.win-x64.
                var key = string.IsNullOrWhiteSpace(platform) ? "win-x64" : platform!.Trim().ToLowerInvariant();
                var node = root?["platforms"]?[key];
                if (node == null) return null;
                // Unlike ParseRelease, an entry without a version still yields a result with an
                // empty Version, which EnsureAsync then rejects through IsPlainVersionSegment.
                return new ServerReleaseInfo
                {
                    Version = node["version"]?.GetValue<string>() ?? "",
                    Url = node["url"]?.GetValue<string>() ?? "",
                    Sha256 = node["sha256"]?.GetValue<string>() ?? "",
                    Size = node["size"]?.GetValue<long>() ?? 0,
                    ReleaseNotes = node["releaseNotes"]?.GetValue<string>() ?? "",
                    MinClientVersion = node["minClientVersion"]?.GetValue<string>() ?? "",
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the version is required; other missing fields become empty strings or zero, so
        /// callers must still check Url and Sha256, as EnsureAsync does.
        /// </summary>
        private static ServerReleaseInfo? ParseRelease(JsonNode? node)
        {
            var v = node?["version"]?.GetValue<string>();
            if (string.IsNullOrEmpty(v)) return null;
            return new ServerReleaseInfo
            {
                Version = v!,
                Url = node?["url"]?.GetValue<string>() ?? "",
                Sha256 = node?["sha256"]?.GetValue<string>() ?? "",
                Size = node?["size"]?.GetValue<long>() ?? 0,
                ReleaseNotes = node?["releaseNotes"]?.GetValue<string>() ?? "",
                MinClientVersion = node?["minClientVersion"]?.GetValue<string>() ?? "",
            };
        }

        public static ServerReleaseInfo? LoadLocalManifest(string version)
        {
            try
            {
                var path = GetManifestPath(version);
                if (!File.Exists(path)) return null;
                var json = File.ReadAllText(path);
                var node = JsonNode.Parse(json);
                return new ServerReleaseInfo
                {
                    Version = node?["version"]?.GetValue<string>() ?? "",
                    Sha256 = node?["sha256"]?.GetValue<string>() ?? "",
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs the legacy migration first, then requires both the executable and a manifest whose
        /// version equals the folder name under an ordinal, case-sensitive comparison.
        /// </summary>
        public static bool IsServerPresent(string version)
        {
            MigrateLegacyExeIfNeeded(version);
            return File.Exists(GetExePath(version)) && LoadLocalManifest(version) is { } manifest &&
                   manifest.Version == version;
        }

        /// <summary>
        /// Tracks two winners while scanning: the highest folder with an executable, and the
        /// highest whose manifest also names that folder. The manifest-backed one wins when it
        /// exists, so exe-only 1.4 and fully installed 1.3 return 1.3. The result carries only
        /// Version, with an empty Url.
        /// </summary>
        public static ServerReleaseInfo? FindLatestLocal()
        {
            try
            {
                if (!Directory.Exists(ServerRoot)) return null;
                ServerReleaseInfo? bestWithManifest = null;
                Version? bestWithManifestVersion = null;
                ServerReleaseInfo? bestWithExe = null;
                Version? bestWithExeVersion = null;
                foreach (var dir in Directory.GetDirectories(ServerRoot))
                {
                    var name = Path.GetFileName(dir);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    MigrateLegacyExeIfNeeded(name);
                    if (!File.Exists(GetExePath(name))) continue;

                    var parsed = Version.TryParse(name, out var v) ? v : null;
                    var exeCandidate = new ServerReleaseInfo { Version = name, Url = "" };
                    if (IsBetterVersion(parsed, name, bestWithExeVersion, bestWithExe?.Version))
                    {
                        bestWithExe = exeCandidate;
                        bestWithExeVersion = parsed;
                    }

                    var manifest = LoadLocalManifest(name);
                    if (manifest == null) continue;
                    if (!string.Equals(manifest.Version, name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (IsBetterVersion(parsed, name, bestWithManifestVersion, bestWithManifest?.Version))
                    {
                        bestWithManifest = exeCandidate;
                        bestWithManifestVersion = parsed;
                    }
                }

                return bestWithManifest ?? bestWithExe;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Anything beats an empty current pick. Two parsed versions compare numerically (1.2.10
        /// beats 1.2.9), a parsed version beats an unparsable name, and two unparsable names
        /// compare ordinally.
        /// </summary>
        private static bool IsBetterVersion(Version? candidate, string candidateText, Version? current, string? currentText)
        {
            if (string.IsNullOrEmpty(currentText)) return true;
            if (candidate != null && current != null) return candidate > current;
            if (candidate != null) return true;
            if (current != null) return false;
            return string.CompareOrdinal(candidateText, currentText) > 0;
        }

        /// <summary>
        /// A null, empty or whitespace minimum always passes without touching the update service.
        /// Otherwise, for example, a minimum of "2.0" with current "1.9.3" gives false.
        /// </summary>
        public static bool IsClientVersionAtLeast(string minClientVersion)
        {
            var min = (minClientVersion ?? "").Trim();
            if (min.Length == 0) return true;
            var current = Update.CurrentVersionText;
            // 解析失败（如含 -alpha.1 预发布后缀）一律判通过，避免无法升级
            if (!Version.TryParse(min, out var minV)) return true;
            if (!Version.TryParse(current, out var curV)) return true;
            return curV >= minV;
        }

        /// <summary>
        /// Same lazy lookup as Runtime; it throws only when IsClientVersionAtLeast gets a non-empty
        /// minimum before the update service is registered.
        /// </summary>
        private static Cynevan.Clerk.Standard.ClerkClient.Abstractions.IUpdateService Update =>
            Cynevan.Clerk.Standard.ClerkClient.ClerkServices.UpdateService
            ?? throw new PlatformNotSupportedException("IUpdateService not registered: call sites must run after the app registered its platform implementation.");

        /// <summary>
        /// Returns the executable path and downloads only when IsServerPresent is false. The bytes
        /// go to &lt;exe&gt;.download while the hash is computed from the same buffers, and they
        /// replace the executable only after the hash matches. The manifest is written last.
        /// progress receives (bytes so far, total), where total is Content-Length or otherwise
        /// latest.Size.
        /// </summary>
        public static async Task<string> EnsureAsync(
            ServerReleaseInfo latest,
            Action<long, long>? progress,
            CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(latest.Url))
            {
                throw new InvalidOperationException("No download URL for bellevo-server.exe.");
            }

            if (string.IsNullOrWhiteSpace(latest.Sha256))
            {
                throw new InvalidOperationException("No SHA-256 for bellevo-server.exe.");
            }

            // The version becomes a folder name under ServerRoot, so it must be a single path
            // segment: empty values, "." and "..", separators and invalid file-name characters are
            // rejected.
            if (!IsPlainVersionSegment(latest.Version))
            {
                throw new InvalidOperationException($"Invalid bellevo-server.exe version '{latest.Version}'.");
            }

            var exePath = GetExePath(latest.Version);
            if (File.Exists(exePath) && IsServerPresent(latest.Version))
            {
                return exePath;
            }

            var dir = Path.GetDirectoryName(exePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var tempPath = exePath + ".download";
            if (File.Exists(tempPath)) File.Delete(tempPath);

            // Relative release URLs are joined to SiteUrl, so "/files/x" becomes SiteUrl +
            // "/files/x".
            var downloadUrl = latest.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? latest.Url
                : SiteUrl + latest.Url;

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            // ResponseHeadersRead lets the body stream through the loop below instead of being
            // buffered whole, and the 30 minute timeout allows for large files.
            using var resp = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? latest.Size;
            long downloaded = 0;

            using (var sha = SHA256.Create())
            {
                using var input = await resp.Content.ReadAsStreamAsync();
                using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, ct);
                        // Hashing the same chunks as they are written avoids a second read of the
                        // file; TransformFinalBlock with a zero count then closes the hash after
                        // the last chunk.
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        downloaded += read;
                        progress?.Invoke(downloaded, total);
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                }
                // A cancellation seen here stops before the hash check and the move, so the
                // executable and manifest stay untouched.
                ct.ThrowIfCancellationRequested();

                var actualHash = BitConverter.ToString(sha.Hash!).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actualHash, latest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(tempPath); } catch { }
                    throw new InvalidOperationException(
                        $"Downloaded bellevo-server.exe hash mismatch. Expected {latest.Sha256}, got {actualHash}.");
                }

                // Deleted first because File.Move on .NET Framework throws when the destination
                // exists.
                if (File.Exists(exePath)) File.Delete(exePath);
                File.Move(tempPath, exePath);

                // Written after the move, so a manifest never appears without its executable.
                // WriteManifest swallows its own errors, and in that case the next IsServerPresent
                // reports the version as missing.
                WriteManifest(latest.Version, actualHash);
            }

            return exePath;
        }

        private static bool IsPlainVersionSegment(string? version)
        {
            if (string.IsNullOrWhiteSpace(version)) return false;
            if (version == "." || version == "..") return false;
            return version!.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                   && version.IndexOf('/') < 0
                   && version.IndexOf('\\') < 0;
        }

        private static void WriteManifest(string version, string sha256)
        {
            try
            {
                var manifestPath = GetManifestPath(version);
                var dir = Path.GetDirectoryName(manifestPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                var node = new JsonObject
                {
                    ["version"] = version,
                    ["sha256"] = sha256,
                    ["downloadedAt"] = DateTime.UtcNow.ToString("O"),
                };
                File.WriteAllText(manifestPath, node.ToJsonString());
            }
            catch
            {
            }
        }

        public static void PruneOldVersions(string? keepVersion, int keep = 2)
        {
            PruneOldVersions(ServerRoot, keepVersion, keep);
        }

        /// <summary>
        /// Starts the keep set with keepVersion, which counts toward keep even if that folder does
        /// not exist, then fills it from the newest folders. Every other version folder is deleted,
        /// then *.download and *.tmp files are cleared from the root and kept folders. Example:
        /// folders 1.0, 1.1 and 1.2 with keepVersion "1.0" and keep 2 keep 1.0 and 1.2 and delete
        /// 1.1. Because it removes *.download files, it must not run while EnsureAsync is
        /// downloading.
        /// </summary>
        internal static void PruneOldVersions(string root, string? keepVersion, int keep = 2)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(root)) return;
                if (!Directory.Exists(root)) return;
                if (keep < 1) keep = 1;

                var dirs = Directory.GetDirectories(root);
                var keepSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(keepVersion)) keepSet.Add(keepVersion.Trim());

                // Unparsable names sort as 0.0 below every real version, and equal versions fall
                // back to descending case-insensitive name order.
                var candidates = dirs
                    .Select(d => new { Path = d, Name = Path.GetFileName(d) })
                    .OrderByDescending(d => ParseServerVersion(d.Name))
                    .ThenByDescending(d => d.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (var item in candidates)
                {
                    if (keepSet.Count >= keep) break;
                    if (!keepSet.Contains(item.Name)) keepSet.Add(item.Name);
                }

                foreach (var item in candidates)
                {
                    if (keepSet.Contains(item.Name)) continue;
                    try { Directory.Delete(item.Path, recursive: true); } catch { }
                }

                foreach (var path in new[] { root }.Concat(candidates.Where(d => keepSet.Contains(d.Name)).Select(d => d.Path)))
                {
                    try
                    {
                        foreach (var file in Directory.GetFiles(path, "*.download"))
                        {
                            try { File.Delete(file); } catch { }
                        }
                        foreach (var file in Directory.GetFiles(path, "*.tmp"))
                        {
                            try { File.Delete(file); } catch { }
                        }
                    }
                    catch { }
                }
            }
            catch
            {
            }
        }

        private static Version ParseServerVersion(string text)
        {
            return Version.TryParse(text, out var v) ? v : new Version(0, 0);
        }

        /// <summary>
        /// Uses 1024-based units with one decimal, or two for GB: 1536 gives "1.5 KB", 1048576
        /// gives "1.0 MB", and values under 1024 print as whole bytes.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024 / 1024:0.00} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / 1024.0 / 1024:0.0} MB";
            if (bytes >= 1024L) return $"{bytes / 1024.0:0.0} KB";
            return $"{bytes} B";
        }
    }
}
