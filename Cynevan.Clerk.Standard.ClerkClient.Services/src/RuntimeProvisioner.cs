/*
 * Decides where the Node or Python runtime comes from and, when allowed, lays down a private copy
 * of it. Status and resolve calls walk the same ladder: an environment override, then a system
 * install at or above the floor version, then the manifest's version folder under the runtime
 * root. Status calls add one more step, any complete private install found by scanning. The parsed
 * manifest, the asset origin it was fetched from and the server's auto-download policy are static
 * state shared by every call, so host-relative asset URLs only resolve correctly after a network
 * manifest fetch. Provisioning streams the zip through SHA-256, extracts it into staging and moves
 * it into place, then bootstraps pip and shims for Python, and writes install.json last as the
 * installed marker. Status results are cached per kind for two minutes and must be invalidated
 * after any disk change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cynevan.Clerk.Standard.ClerkClient.Abstractions;
using Cynevan.Clerk.Standard.ClerkClient.SDKClient;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>
    /// Provisioning of the Node and Python runtimes.
    ///
    /// Two CORE runtimes:
    ///   Node   - env override (CLERK_NODE_PATH), system Node &gt;= NodeFloor, or a private
    ///            Node under {Root}\node\{version}\, otherwise downloaded from the manifest.
    ///   Python - env override (CLERK_PYTHON_PATH), system Python &gt;= PythonFloor, or a private
    ///            Python under {Root}\python\{version}\, otherwise downloaded from the manifest.
    ///
    /// Currency rule: versions are compared via
    ///   RuntimeProvisioner.ParseVersion(text)
    /// (first \d+.\d+.\d+ match).
    ///
    /// Layout under the AppData root (ClerkServices.AppPaths.RootDir):
    ///   Root\{kind}\{version}\               extracted distribution (primary exe at top)
    ///   Root\{kind}\{version}.zip.download   download temp
    ///   Root\{kind}\{version}.extract\       extraction staging
    ///   Root\shims\        python / python3 / pip / pip3 shims
    ///   Root\npm-global\
    ///
    /// PATH priority: shims, home dir, npm-global (node) /
    /// shims, home dir, Scripts (python).
    /// </summary>
    public static class RuntimeProvisioner
    {
        /// <summary>Minimum CORE versions. A probed runtime below the floor is
        /// treated as not found.</summary>
        public static readonly Version NodeFloor = new Version(20, 0, 0);
        /// <summary>
        /// Compared against the three-part Version built by ParseVersion, so an interpreter
        /// reporting 3.10.0 qualifies while 3.9.18 is skipped as if absent.
        /// </summary>
        public static readonly Version PythonFloor = new Version(3, 10, 0);

        /// <summary>
        /// Used to build the default manifest URL, and as the fallback origin when the manifest URL
        /// cannot be parsed as an absolute URI.
        /// </summary>
        public const string SiteUrl = "https://admin.example"; // default download base

        /// <summary>
        /// Origin (scheme, host and port) that host-relative asset URLs are joined to. Every
        /// network manifest fetch rewrites it, so it follows CLERK_RUNTIME_MANIFEST_URL when that
        /// is set. A manifest read from a local file leaves it as it was.
        /// </summary>
        private static string _assetBase = "https://admin.example";

        /// <summary>
        /// Cached parsed manifest, read and written only under ManifestGate; null makes the next
        /// GetManifestAsync read the file or the network again.
        /// </summary>
        private static RuntimeManifest _manifest;

        // ---------------------------------------------------------------- host

        private static IRuntimePlatform Runtime =>
            ClerkServices.RuntimePlatform ?? throw new PlatformNotSupportedException(
                "IRuntimePlatform not registered: call sites must run after the app registered its platform implementation.");

        /// <summary>
        /// Recomputed on every access from the registered app paths, so the kind, shim and
        /// npm-global folders all follow the current root.
        /// </summary>
        public static string Root => Path.Combine(ClerkServices.AppPaths.RootDir, "runtime");

        /// <summary>
        /// Always the first entry of a resolution's PathDirs, and excluded from system probing by
        /// IsShimPath so a probe never finds the shims themselves.
        /// </summary>
        public static string ShimsDir => Path.Combine(Root, "shims");

        /// <summary>
        /// Created whenever Node is resolved or provisioned; BuildResolution adds it to Node's
        /// PathDirs only if it exists.
        /// </summary>
        public static string NpmGlobalDir => Path.Combine(Root, "npm-global");

        /// <summary>
        /// Guards only the reads and writes of _manifest. The fetch itself runs outside the lock,
        /// so concurrent first calls may each fetch, and the last one to finish is the one kept.
        /// </summary>
        private static readonly object ManifestGate = new object();

        // Policy from CP via SetPolicyAutoDownload overrides the env var.
        private static bool? _policyAutoDownload;

        /// <summary>
        /// Server policy wins when set. Otherwise the environment variable decides, and only "0",
        /// "false" or "no" (the words in any case) turn downloads off: "False" gives false, while
        /// "off" or unset gives true.
        /// </summary>
        public static bool AutoDownloadAllowed
        {
            get
            {
                if (_policyAutoDownload.HasValue)
                    return _policyAutoDownload.Value;
                var env = Environment.GetEnvironmentVariable("CLERK_RUNTIME_AUTODOWNLOAD");
                if (string.IsNullOrEmpty(env))
                    return true;
                return env != "0"
                    && !string.Equals(env, "false", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(env, "no", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Passing null clears the policy so the environment variable decides again;
        /// GetManifestAsync calls this whenever a manifest carries autoDownload.
        /// </summary>
        public static void SetPolicyAutoDownload(bool? value) =>
            _policyAutoDownload = value;

        // ================================================================ paths

        public static void ResetManifestCache()
        {
            // Clears only the parsed manifest; _assetBase and any adopted auto-download policy
            // stay as they were until the next successful fetch.
            lock (ManifestGate)
            {
                _manifest = null;
            }
        }

        /// <summary>
        /// The folder name is the lower-cased enum name, e.g. RuntimeKind.Python gives
        /// {Root}\python.
        /// </summary>
        public static string KindDir(RuntimeKind kind) =>
            Path.Combine(Root, kind.ToString().ToLowerInvariant());

        /// <summary>
        /// Every kind other than Node maps to the Python entry; a null manifest yields null, which
        /// callers treat as having no package.
        /// </summary>
        public static RuntimeReleaseInfo GetReleaseInfo(RuntimeManifest m, RuntimeKind kind) =>
            kind == RuntimeKind.Node ? (m?.Node) : (m?.Python);

        // ============================================================ manifest

        /// <summary>Fetches the runtime release manifest. Test hooks:
        /// CLERK_RUNTIME_MANIFEST_PATH = local json file;
        /// CLERK_RUNTIME_MANIFEST_URL = explicit GET URL (overrides the default).
        /// On HTTP failure returns null; nothing is cached, so a later call
        /// retries.</summary>
        public static async Task<RuntimeManifest> GetManifestAsync(bool forceReload = false, CancellationToken ct = default)
        {
            // A cached manifest short-circuits both the file and the network unless forceReload is
            // set.
            lock (ManifestGate)
            {
                if (!forceReload && _manifest != null)
                    return _manifest;
            }

            string json = null;

            // 1. Local override file (testing / air-gapped).
            var filePath = Environment.GetEnvironmentVariable("CLERK_RUNTIME_MANIFEST_PATH");
            // A path that is set but does not exist falls through to the network instead of
            // failing.
            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            {
                json = File.ReadAllText(filePath);
            }

            // 2. Network.
            if (json == null)
            {
                var urlOverride = Environment.GetEnvironmentVariable("CLERK_RUNTIME_MANIFEST_URL");
                // An override URL is used verbatim; the default URL carries the platform's runtime
                // identifier, escaped as a query value.
                var url = string.IsNullOrWhiteSpace(urlOverride)
                    ? $"{SiteUrl}/api/runtime-releases/manifest?rid={Uri.EscapeDataString(Runtime.Rid)}"
                    : urlOverride;
                // Any failure here, including timeout, a non-success status or cancellation,
                // returns null instead of throwing and leaves any cached manifest as it was.
                try
                {
                    // Asset URLs returned by the manifest may be relative ("/api/...");
                    // compose against the same origin the manifest was fetched from.
                    try { _assetBase = new Uri(url).GetLeftPart(UriPartial.Authority); }
                    catch { _assetBase = SiteUrl; }
                    // The 20-second timeout covers the whole request; the client is created per
                    // call and disposed right after.
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                    using (var resp = await http.GetAsync(url, ct))
                    {
                        resp.EnsureSuccessStatusCode();
                        json = await resp.Content.ReadAsStringAsync();
                    }
                }
                catch
                {
                    return null;
                }
            }

            // Parsing runs outside the try, so malformed JSON from the file or the server surfaces
            // as an exception instead of a null result.
            var m = ParseManifest(json);

            // Adopt server-delivered autoDownload policy carried by the runtime manifest.
            if (m.AutoDownload.HasValue)
                SetPolicyAutoDownload(m.AutoDownload.Value);

            lock (ManifestGate)
            {
                _manifest = m;
            }
            return m;
        }

        /// <summary>
        /// A top-level value that is not an object yields a manifest whose members are all null. A
        /// present autoDownload must be a JSON boolean, or GetValue throws.
        /// </summary>
        private static RuntimeManifest ParseManifest(string json)
        {
            var root = JsonNode.Parse(json) as JsonObject;
            return new RuntimeManifest
            {
                AutoDownload = root?["autoDownload"]?.GetValue<bool>(),
                Node = ParseRelease(root?["node"]),
                Python = ParseRelease(root?["python"])
            };
        }

        /// <summary>
        /// Missing version, url, sha256 and minSystemVersion become empty strings and a missing
        /// size becomes 0, while the get-pip pair stays null. Callers therefore test for emptiness,
        /// not null.
        /// </summary>
        internal static RuntimeReleaseInfo ParseRelease(JsonNode n)
        {
            if (!(n is JsonObject o))
                return null;
            return new RuntimeReleaseInfo
            {
                Version = o["version"]?.GetValue<string>() ?? "",
                Url = o["url"]?.GetValue<string>() ?? "",
                Sha256 = o["sha256"]?.GetValue<string>() ?? "",
                Size = o["size"]?.GetValue<long>() ?? 0,
                MinSystemVersion = o["minSystemVersion"]?.GetValue<string>() ?? "",
                GetPipUrl = o["getPipUrl"]?.GetValue<string>(),
                GetPipSha256 = o["getPipSha256"]?.GetValue<string>()
            };
        }

        // =============================================================== probe

        /// <summary>Platform probe: find a system runtime meeting the floor.
        /// Returns null if not found or below the floor.</summary>
        public static RuntimeResolution ProbeSystem(RuntimeKind kind)
        {
            // The forced-missing hook disables only the system probe; env overrides and private
            // installs still resolve.
            if (IsForcedMissing(kind)) return null;
            return kind == RuntimeKind.Node ? ProbeNodeSystem() : ProbePythonSystem();
        }

        /// <summary>Test hook: CLERK_RUNTIME_FORCE_MISSING lists (comma separated)
        /// kinds whose system runtime is treated as absent.</summary>
        private static bool IsForcedMissing(RuntimeKind kind)
        {
            // e.g. "node, PYTHON" forces both kinds missing, because each item is trimmed and
            // compared with the enum name ignoring case.
            try
            {
                var forced = Environment.GetEnvironmentVariable("CLERK_RUNTIME_FORCE_MISSING");
                if (string.IsNullOrWhiteSpace(forced))
                    return false;
                return forced.Split(',')
                    .Any(s => s.Trim().Equals(kind.ToString(), StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Whether the manifest actually offers a downloadable private
        /// package for the kind.</summary>
        public static async Task<bool> ManifestHasPackageAsync(RuntimeKind kind, CancellationToken ct = default)
        {
            // A failed manifest fetch yields a null manifest, and so false.
            var m = await GetManifestAsync(false, ct);
            var rel = GetReleaseInfo(m, kind);
            return rel != null && !string.IsNullOrEmpty(rel.Version) && !string.IsNullOrEmpty(rel.Url);
        }

        /// <summary>Advertised payload size from the manifest, 0 when unknown.</summary>
        public static async Task<long> GetPackageSizeAsync(RuntimeKind kind, CancellationToken ct = default)
        {
            // A failed fetch or a release without size gives 0.
            var m = await GetManifestAsync(false, ct);
            return GetReleaseInfo(m, kind)?.Size ?? 0;
        }

        /// <summary>
        /// Read-only counterpart of ResolveCoreAsync: it never downloads, never writes shims, and
        /// after the manifest step also accepts any complete private install found on disk.
        /// </summary>
        public static async Task<RuntimeResolution> GetStatusAsync(RuntimeKind kind, CancellationToken ct = default)
        {
            var env = TryEnv(kind);
            if (env != null) return env;

            var sys = ProbeSystem(kind);
            if (sys != null) return sys;

            var m = await GetManifestAsync(false, ct);
            var rel = GetReleaseInfo(m, kind);
            if (rel != null && !string.IsNullOrEmpty(rel.Version))
            {
                var dir = Path.Combine(KindDir(kind), rel.Version);
                // Requires install.json, so a folder left half-built by an interrupted provision
                // is not reported as installed.
                if (IsInstalled(kind, dir, rel))
                    return BuildResolution(kind, dir, rel.Version, RuntimeSource.Provisioned);
            }

            // No manifest (or version not laid down): trust a complete private runtime
            // already sitting on disk so offline machines still get one.
            var scanned = ScanInstalled(kind);
            if (scanned != null) return scanned;

            return Missing(kind);
        }

        // ------------------------------------ status cache

        private static readonly object StatusCacheGate = new object();
        /// <summary>
        /// Maps each kind to the UTC time its result was computed and the result itself; touched
        /// only under StatusCacheGate.
        /// </summary>
        private static readonly Dictionary<RuntimeKind, ValueTuple<DateTime, RuntimeResolution>> StatusCache
            = new Dictionary<RuntimeKind, ValueTuple<DateTime, RuntimeResolution>>();
        /// <summary>
        /// Age limit for a cached entry, compared against DateTime.UtcNow minus the stored time.
        /// </summary>
        private static readonly TimeSpan StatusCacheTtl = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Status served from a 2 min TTL cache (any resolution, including a missing
        /// one); once the entry has expired the status is computed again and cached.
        /// </summary>
        public static async Task<RuntimeResolution> GetStatusCachedAsync(RuntimeKind kind, CancellationToken ct = default)
        {
            // The lookup and the store are separate locked steps, so two callers that miss at the
            // same time both compute, and the later store wins.
            lock (StatusCacheGate)
            {
                if (StatusCache.TryGetValue(kind, out var hit) &&
                    DateTime.UtcNow - hit.Item1 < StatusCacheTtl)
                    return hit.Item2; // possibly an unavailable resolution: cached
            }
            // Keep the probing and scanning off the caller's thread.
            var res = await Task.Run(() => GetStatusAsync(kind, ct), ct).ConfigureAwait(false);
            lock (StatusCacheGate)
            {
                // The result is stored even if it reports missing, so a missing runtime is not
                // probed again for two minutes unless InvalidateStatusCache runs.
                StatusCache[kind] = (DateTime.UtcNow, res);
            }
            return res;
        }

        /// <summary>After a private install (or any disk change), drop cached
        /// verdicts so the next status call rescans.</summary>
        public static void InvalidateStatusCache()
        {
            // Clears both kinds at once; the next GetStatusCachedAsync for each kind recomputes.
            lock (StatusCacheGate)
            {
                StatusCache.Clear();
            }
        }

        /// <summary>
        /// Resolve (and optionally provision) a runtime. Progress/status flow through optional callbacks.
        /// </summary>
        public static async Task<RuntimeResolution> ResolveAsync(
            RuntimeKind kind,
            bool allowDownload,
            bool forceProvision = false,
            IProgress<ValueTuple<long, long>> progress = null,
            Action<string> onStatus = null,
            CancellationToken ct = default)
        {
            // Cache-free path: the status cache is neither read nor updated here.
            var res = await ResolveCoreAsync(kind, allowDownload, forceProvision, progress, onStatus, ct);
            PostResolve(res);
            return res;
        }

        /// <summary>
        /// The view model's call form: download defaults to the auto-download policy, and
        /// downloadNow (the user asked for the install) allows the download whatever the policy.
        /// </summary>
        public static Task<RuntimeResolution> ResolveAsync(RuntimeKind kind, bool? download = null, bool downloadNow = false,
            IProgress<ValueTuple<long, long>> progress = null, Action<string> log = null, CancellationToken ct = default) =>
            ResolveAsync(kind, downloadNow || (download ?? AutoDownloadAllowed), false, progress, log, ct);

        /// <summary>
        /// Runs for every available result, including env and system sources, so a system Python
        /// also gets shims that point at it; for Node it only ensures npm-global exists.
        /// </summary>
        private static void PostResolve(RuntimeResolution res)
        {
            if (!res.IsAvailable)
                return;
            if (res.Kind == RuntimeKind.Node)
            {
                try { Directory.CreateDirectory(NpmGlobalDir); } catch { }
            }
            else if (!string.IsNullOrEmpty(res.HomeDir))
            {
                EnsurePythonShims(res.HomeDir);
            }
        }

        /// <summary>
        /// forceProvision skips the system probe but never the env override. allowDownload is taken
        /// as given, and AutoDownloadAllowed is not consulted here.
        /// </summary>
        private static async Task<RuntimeResolution> ResolveCoreAsync(
            RuntimeKind kind,
            bool allowDownload,
            bool forceProvision,
            IProgress<ValueTuple<long, long>> progress,
            Action<string> status,
            CancellationToken ct)
        {
            var env = TryEnv(kind);
            if (env != null) return env;

            if (!forceProvision)
            {
                var sys = ProbeSystem(kind);
                if (sys != null) return sys;
            }

            var m = await GetManifestAsync(false, ct);
            var rel = GetReleaseInfo(m, kind);
            if (rel == null || string.IsNullOrEmpty(rel.Version) || string.IsNullOrEmpty(rel.Url))
            {
                // Reports that the server gave no download information, and returns Missing so
                // callers do not throw.
                status?.Invoke("服务端未提供该运行时的下载信息");
                return Missing(kind);
            }

            var dir = Path.Combine(KindDir(kind), rel.Version);
            // An already installed manifest version is reused even when allowDownload is false or
            // forceProvision is set.
            if (IsInstalled(kind, dir, rel))
                return BuildResolution(kind, dir, rel.Version, RuntimeSource.Provisioned);

            // Reports that downloads are switched off by policy; only a version that is not yet
            // installed reaches this point.
            if (!allowDownload)
            {
                status?.Invoke("已在管理员策略中关闭运行时自动下载");
                return Missing(kind);
            }

            status?.Invoke($"正在下载 {kind} {rel.Version}…");
            return await ProvisionAsync(kind, rel, progress, status, ct);
        }

        private static async Task<RuntimeResolution> ProvisionAsync(
            RuntimeKind kind,
            RuntimeReleaseInfo info,
            IProgress<ValueTuple<long, long>> progress,
            Action<string> status,
            CancellationToken ct)
        {
            // Rejects a release without a checksum before touching disk, because
            // DownloadAssetAsync skips verification when the expected hash is empty.
            if (string.IsNullOrEmpty(info.Sha256))
                throw new InvalidOperationException("服务端未提供该运行时的校验值");

            var kindDir = KindDir(kind);
            Directory.CreateDirectory(kindDir);

            // The temp zip and the staging folder are siblings of the version folder, e.g.
            // {version}.zip.download and {version}.extract, so CleanupOldVersions can find
            // leftovers by suffix.
            var versionDir = Path.Combine(kindDir, info.Version);
            var tmpZip = versionDir + ".zip.download";
            var staging = versionDir + ".extract";

            try
            {
                await DownloadAssetAsync(info.Url, tmpZip, info.Sha256, info.Size, progress, ct);

                status?.Invoke($"正在解压 {kind} {info.Version}…");
                // Stale staging from an earlier interrupted attempt is removed first, so
                // extraction never fails on existing files.
                if (Directory.Exists(staging))
                    Directory.Delete(staging, recursive: true);
                Directory.CreateDirectory(staging);
                ZipFile.ExtractToDirectory(tmpZip, staging);

                var extracted = NormalizeSingleRoot(staging);
                // An existing folder for this version, complete or partial, is replaced wholesale
                // by the fresh extraction.
                if (Directory.Exists(versionDir))
                    Directory.Delete(versionDir, recursive: true);
                Directory.Move(extracted, versionDir);

                // Runs before install.json is written, so a crash during the pip bootstrap leaves
                // a folder that IsInstalled rejects, and the next resolve provisions again.
                await PostInstallAsync(kind, versionDir, info, status, ct);

                if (!string.IsNullOrEmpty(info.Sha256))
                    WriteInstallJson(versionDir, kind, info);

                return BuildResolution(kind, versionDir, info.Version, RuntimeSource.Provisioned);
            }
            finally
            {
                // Runs on success and failure alike; on success the staging folder is usually
                // empty or already moved away, so only leftovers are deleted.
                try { if (File.Exists(tmpZip)) File.Delete(tmpZip); } catch { }
                try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
            }
        }

        // ============================================================ download

        /// <summary>
        /// Stream-download an asset (http(s) or file://...). SHA-256 is computed over
        /// the whole stream and verified after completion. Deletes the output
        /// file on mismatch.
        /// </summary>
        public static async Task<string> DownloadAssetAsync(
            string url,
            string destFile,
            string expectedSha,
            long expectedSize,
            IProgress<ValueTuple<long, long>> progress,
            CancellationToken ct)
        {
            // Turns a host-relative manifest URL into an absolute one against the origin of the
            // last manifest fetch.
            url = ResolveUrl(url);

            var dir = Path.GetDirectoryName(destFile);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // An existing destination is deleted so that the hash covers only the bytes written
            // now.
            if (File.Exists(destFile))
                File.Delete(destFile);

            using (var sha = SHA256.Create())
            {
                long total = expectedSize;
                long downloaded = 0;
                // For file, drive or UNC sources the real file length becomes the progress total;
                // expectedSize is only used for HTTP when Content-Length is absent.
                var local = ToLocalPath(url);
                if (local != null)
                {
                    total = new FileInfo(local).Length;
                    using (var input = File.OpenRead(local))
                    using (var output = File.Create(destFile))
                    {
                        await PumpAsync(input, output, sha, total, b =>
                        {
                            downloaded += b;
                            progress?.Report((downloaded, total));
                        }, ct);
                    }
                }
                else
                {
                    // ResponseHeadersRead streams the body instead of buffering it; the 30-minute
                    // timeout bounds the whole transfer.
                    using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
                    using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        resp.EnsureSuccessStatusCode();
                        total = resp.Content.Headers.ContentLength ?? expectedSize;
                        using (var input = await resp.Content.ReadAsStreamAsync())
                        using (var output = File.Create(destFile))
                        {
                            await PumpAsync(input, output, sha, total, b =>
                            {
                                downloaded += b;
                                progress?.Report((downloaded, total));
                            }, ct);
                        }
                    }
                }

                // Completes the hash over the bytes already fed by PumpAsync; the empty final
                // block adds nothing.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // Lower-case hex without separators, e.g. bytes AB and 01 become "ab01", which is
                // why the comparison below ignores case.
                var actual = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                // An empty expected hash skips the check and just returns the computed one;
                // ProvisionAsync and BootstrapPipAsync both ensure it is non-empty first.
                if (!string.IsNullOrEmpty(expectedSha) &&
                    !string.Equals(actual, expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(destFile); } catch { }
                    throw new InvalidOperationException(
                        "下载校验失败：期望 " + expectedSha + "，实际 " + actual);
                }

                return actual;
            }
        }

        /// <summary>
        /// Hashes exactly the bytes written, in the same order, so the digest matches the file on
        /// disk. onChunk gets each read's byte count for progress, and the total parameter is not
        /// read here.
        /// </summary>
        private static async Task PumpAsync(
            Stream input,
            Stream output,
            HashAlgorithm sha,
            long total,
            Action<int> onChunk,
            CancellationToken ct)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await output.WriteAsync(buffer, 0, read, ct);
                sha.TransformBlock(buffer, 0, read, null, 0);
                onChunk(read);
            }
        }

        private static string ToLocalPath(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;
            if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                try { return new Uri(url).LocalPath; }
                catch { return null; }
            }
            // Windows absolute path / UNC as a local path.
            if (url.Length >= 2 && url[1] == ':') return url;       // C:\...
            if (url.StartsWith("\\\\")) return url;                  // \\host\share
            return null;
        }

        /// <summary>Resolve a possibly-relative asset URL: already-absolute URLs (http(s), file://, drive path, UNC)
        /// pass through; a host-relative path ("/api/...") is composed against the manifest host.</summary>
        private static string ResolveUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                return url;
            if (url.Length >= 2 && url[1] == ':') return url;        // C:\...
            if (url.StartsWith("\\\\")) return url;                  // \\host\share
            return _assetBase.TrimEnd('/') + "/" + url.TrimStart('/');
        }

        /// <summary>
        /// Zips may contain a single root directory: use it so the
        /// executable ends up directly in the version directory.
        /// </summary>
        private static string NormalizeSingleRoot(string staging)
        {
            // e.g. a zip whose only top-level entry is folder pkg\ yields staging\pkg, so the
            // executable sits directly in the version folder; any top-level file beside a folder
            // keeps staging itself.
            var dirs = Directory.GetDirectories(staging);
            var files = Directory.GetFiles(staging);
            return (dirs.Length == 1 && files.Length == 0) ? dirs[0] : staging;
        }

        private static async Task PostInstallAsync(
            RuntimeKind kind,
            string homeDir,
            RuntimeReleaseInfo info,
            Action<string> status,
            CancellationToken ct)
        {
            // Node needs no post-install step beyond the npm-global folder.
            if (kind == RuntimeKind.Node)
            {
                try { Directory.CreateDirectory(NpmGlobalDir); } catch { }
                return;
            }

            // Order matters: site-packages must be enabled before pip installs into it, and shims
            // are written after pip exists.
            PreparePython(homeDir);
            await BootstrapPipAsync(homeDir, info, status, ct);
            EnsurePythonShims(homeDir);
        }

        /// <summary>Enable site-packages in the python*._pth files
        /// and pre-create the package dir so pip has a home.</summary>
        private static void PreparePython(string homeDir)
        {
            // Embeddable Python distributions ship a ._pth file with "#import site" commented out;
            // removing the hash lets the interpreter load site-packages. Errors are swallowed so a
            // read-only file does not fail provisioning.
            try
            {
                foreach (var pth in Directory.GetFiles(homeDir, "python*._pth"))
                {
                    var text = File.ReadAllText(pth);
                    if (text.Contains("#import site"))
                        File.WriteAllText(pth, text.Replace("#import site", "import site"));
                }
            }
            catch { }

            // Lib\site-packages is created up front so the pip bootstrap has a target folder.
            try { Directory.CreateDirectory(Path.Combine(homeDir, "Lib", "site-packages")); }
            catch { }
        }

        /// <summary>Install pip into the private Python via the manifest get-pip
        /// script. Failure is non-fatal: python itself still works.</summary>
        private static async Task BootstrapPipAsync(
            string homeDir,
            RuntimeReleaseInfo info,
            Action<string> status,
            CancellationToken ct)
        {
            // Both URL and checksum are required, so the get-pip script is never run unverified.
            if (string.IsNullOrEmpty(info.GetPipUrl) || string.IsNullOrEmpty(info.GetPipSha256))
                return; // pip script or its checksum unavailable: skip silently (python still usable)

            try
            {
                status?.Invoke("正在初始化 pip…");
                // A unique temp name lets concurrent bootstraps avoid clobbering each other's
                // script.
                var getPip = Path.Combine(Path.GetTempPath(), "clerk-get-pip-" + Guid.NewGuid().ToString("N") + ".py");
                await DownloadAssetAsync(info.GetPipUrl, getPip, info.GetPipSha256, 0, null, ct);
                var py = Path.Combine(homeDir, Runtime.PythonExeName);
                // RunCapture blocks, so it runs on the thread pool. The 240000 ms limit allows
                // four minutes, after which the process is killed and -1 with stderr "timeout" is
                // reported.
                var (code, stdout, stderr) = await Task.Run(() =>
                    RunCapture(py, new[] { getPip, "--no-warn-script-location", "--no-input" }, 240000));
                // The script is deleted only on this path; an exception above leaves it in the
                // temp folder.
                try { File.Delete(getPip); } catch { }
                // stderr is preferred when it has text, because pip writes its errors there; both
                // are flattened and cut to 300 characters.
                if (code != 0)
                    status?.Invoke("pip 初始化失败（可忽略）：" + TrimForLog(stderr.Length > 0 ? stderr : stdout));
            }
            catch (Exception ex)
            {
                status?.Invoke("pip 初始化失败（可忽略）：" + TrimForLog(ex.Message));
            }
        }

        // ============================================================ shims

        /// <summary>
        /// (Re)create python / python3 / pip / pip3 shims under {Root}\shims that
        /// forward to the python executable inside {homeDir}.
        /// </summary>
        public static void EnsurePythonShims(string homeDir)
        {
            try
            {
                // A home without the Python executable writes no shims and leaves existing ones
                // untouched.
                var pythonExe = Path.Combine(homeDir, Runtime.PythonExeName);
                if (!File.Exists(pythonExe))
                    return;

                Directory.CreateDirectory(ShimsDir);
                // The third argument is extra arguments for the target: null runs the interpreter
                // directly, and "-m pip" makes pip and pip3 run the pip module of the same
                // interpreter.
                Runtime.WriteRuntimeShim(Path.Combine(ShimsDir, "python"), pythonExe, null);
                Runtime.WriteRuntimeShim(Path.Combine(ShimsDir, "python3"), pythonExe, null);
                Runtime.WriteRuntimeShim(Path.Combine(ShimsDir, "pip"), pythonExe, "-m pip");
                Runtime.WriteRuntimeShim(Path.Combine(ShimsDir, "pip3"), pythonExe, "-m pip");
            }
            catch { }
        }

        /// <summary>
        /// Line breaks become spaces so the message fits one status line, e.g. a 500-character
        /// message keeps its first 300 characters.
        /// </summary>
        private static string TrimForLog(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > 300 ? s.Substring(0, 300) : s;
        }

        /// <summary>
        /// IsInstalled and ScanInstalled only check that this file exists. Failures are swallowed,
        /// which leaves the version looking uninstalled, so the next resolve provisions it again.
        /// </summary>
        private static void WriteInstallJson(string versionDir, RuntimeKind kind, RuntimeReleaseInfo info)
        {
            try
            {
                var json = new JsonObject
                {
                    ["kind"] = kind.ToString().ToLowerInvariant(),
                    ["version"] = info.Version,
                    ["sha256"] = info.Sha256,
                    ["installedAt"] = DateTime.UtcNow.ToString("O")
                };
                File.WriteAllText(Path.Combine(versionDir, "install.json"), json.ToJsonString());
            }
            catch { }
        }

        // ============================================================ helpers

        /// <summary>Returns the primary exe under homeDir, or null if missing.</summary>
        public static string KindPrimaryExe(RuntimeKind kind, string homeDir)
        {
            // Only the top level of homeDir is checked, which is why NormalizeSingleRoot lifts a
            // single root folder.
            var exe = kind == RuntimeKind.Node ? Runtime.NodeExeName : Runtime.PythonExeName;
            var p = Path.Combine(homeDir, exe);
            return File.Exists(p) ? p : null;
        }

        /// <summary>
        /// Three checks in order: the folder exists, the install.json marker exists, and the
        /// primary executable sits at the top level. The release info is not consulted.
        /// </summary>
        private static bool IsInstalled(RuntimeKind kind, string versionDir, RuntimeReleaseInfo info)
        {
            if (!Directory.Exists(versionDir))
                return false;
            if (!File.Exists(Path.Combine(versionDir, "install.json")))
                return false;
            return KindPrimaryExe(kind, versionDir) != null;
        }

        /// <summary>
        /// PathDirs is in priority order (shims, home, then npm-global or Scripts). Folders that do
        /// not exist are dropped, so ShimsDir appears only once shims have been written.
        /// </summary>
        private static RuntimeResolution BuildResolution(RuntimeKind kind, string homeDir, string version, RuntimeSource source)
        {
            var dirs = new List<string> { ShimsDir };
            if (kind == RuntimeKind.Node)
            {
                dirs.Add(homeDir);
                dirs.Add(NpmGlobalDir);
            }
            else
            {
                dirs.Add(homeDir);
                var scripts = Path.Combine(homeDir, "Scripts");
                if (Directory.Exists(scripts))
                    dirs.Add(scripts);
            }

            return new RuntimeResolution
            {
                Kind = kind,
                Source = source,
                Version = version,
                HomeDir = homeDir,
                PrimaryExe = KindPrimaryExe(kind, homeDir),
                PathDirs = dirs.Where(Directory.Exists).ToList()
            };
        }

        /// <summary>
        /// Has no version, home or executable; PathDirs is empty rather than null, so callers can
        /// enumerate it safely.
        /// </summary>
        private static RuntimeResolution Missing(RuntimeKind kind) =>
            new RuntimeResolution { Kind = kind, Source = RuntimeSource.Missing, PathDirs = Array.Empty<string>() };

        /// <summary>
        /// Accepts either the executable itself or its folder. A folder without the expected
        /// executable, or a path that does not exist, yields null, and resolution carries on as if
        /// the variable were unset. No floor check applies, and the version is "?" when the
        /// executable reports none.
        /// </summary>
        private static RuntimeResolution TryEnv(RuntimeKind kind)
        {
            var val = Environment.GetEnvironmentVariable(
                kind == RuntimeKind.Node ? "CLERK_NODE_PATH" : "CLERK_PYTHON_PATH");
            if (string.IsNullOrWhiteSpace(val))
                return null;

            var path = val.Trim();
            string homeDir = null;
            if (File.Exists(path))
                homeDir = Path.GetDirectoryName(path);
            else if (Directory.Exists(path))
            {
                var exe = Path.Combine(path, kind == RuntimeKind.Node ? Runtime.NodeExeName : Runtime.PythonExeName);
                if (File.Exists(exe)) { path = exe; homeDir = Path.GetDirectoryName(path); }
            }

            if (homeDir == null)
                return null;

            var version = kind == RuntimeKind.Node ? NodeVersionAt(path) : PythonVersionAt(path);
            return BuildResolution(kind, homeDir, version?.ToString() ?? "?", RuntimeSource.Env);
        }

        /// <summary>
        /// Checks subfolders in descending ordinal name order and returns the first holding both
        /// the primary executable and install.json. The version reported is the folder name.
        /// </summary>
        private static RuntimeResolution ScanInstalled(RuntimeKind kind)
        {
            try
            {
                var kindDir = KindDir(kind);
                if (!Directory.Exists(kindDir))
                    return null;

                foreach (var dir in Directory.GetDirectories(kindDir).OrderByDescending(d => d))
                {
                    var primary = KindPrimaryExe(kind, dir);
                    if (primary != null && File.Exists(Path.Combine(dir, "install.json")))
                        return BuildResolution(kind, dir, Path.GetFileName(dir), RuntimeSource.Provisioned);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Candidates come from the platform in its own order, with shim paths and duplicates
        /// removed. The first existing one at or above NodeFloor wins, and lower versions are
        /// skipped, not reported.
        /// </summary>
        private static RuntimeResolution ProbeNodeSystem()
        {

            foreach (var candidate in Runtime.NodeProbes().Where(p => !IsShimPath(p)).Distinct())
            {
                if (!File.Exists(candidate)) continue;
                var v = NodeVersionAt(candidate);
                if (v == null || v < NodeFloor) continue;
                return BuildResolution(RuntimeKind.Node, Path.GetDirectoryName(candidate), v.ToString(), RuntimeSource.System);
            }
            return null;
        }

        private static RuntimeResolution ProbePythonSystem()
        {

            // A probe may be a launcher with prefix arguments. The interpreter prints its version
            // and sys.executable, and the home comes from that reported executable rather than the
            // probe path, so a launcher resolves to the real install.
            foreach (var probe in Runtime.PythonProbes().Where(p => !IsShimPath(p.Exe)))
            {
                var exe = probe.Exe;
                var args = new List<string>(probe.PrefixArgs) { "-c", "import sys;print(sys.version.split()[0]);print(sys.executable)" };
                var (code, stdout, _) = RunCapture(exe, args, 8000);
                if (code != 0) continue;

                // e.g. stdout "3.12.1\r\nC:\Py\python.exe\r\n" gives lines "3.12.1" and
                // "C:\Py\python.exe"; blank lines are dropped.
                var lines = stdout.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToArray();
                if (lines.Length < 2) continue;

                var v = ParseVersion(lines[0]);
                if (v == null || v < PythonFloor) continue;

                var real = lines[1].Trim();
                if (!File.Exists(real)) continue;

                return BuildResolution(RuntimeKind.Python, Path.GetDirectoryName(real), v.ToString(), RuntimeSource.System);
            }
            return null;
        }

        /// <summary>
        /// Both streams are searched because the version text may be written to either; a non-zero
        /// exit or a timeout gives null.
        /// </summary>
        private static Version NodeVersionAt(string exe)
        {
            var (code, stdout, stderr) = RunCapture(exe, new[] { "-v" }, 6000);
            if (code != 0) return null;
            return ParseVersion(stdout + " " + stderr);
        }

        /// <summary>
        /// Used only for env overrides, where the version is informational and not checked against
        /// the floor.
        /// </summary>
        private static Version PythonVersionAt(string exe)
        {
            var (code, stdout, stderr) = RunCapture(exe, new[] { "-c", "import sys;print(sys.version.split()[0])" }, 8000);
            if (code != 0) return null;
            return ParseVersion(stdout + " " + stderr);
        }

        /// <summary>Delete older version directories, keeping the newest ones.</summary>
        public static void CleanupOldVersions(int keep = 2)
        {
            // Runs independently per kind, and any error on one kind is swallowed so the other is
            // still cleaned.
            foreach (var kind in new[] { RuntimeKind.Node, RuntimeKind.Python })
            {
                try
                {
                    var kindDir = KindDir(kind);
                    if (!Directory.Exists(kindDir)) continue;

                    // e.g. folders 20.1.0, 20.11.0 and 22.0.0 sort as 22.0.0, 20.11.0, 20.1.0 by
                    // parsed version. Names with no version sort as 0.0.0 and tie-break by name.
                    var versions = Directory.GetDirectories(kindDir)
                        .Where(d => !d.EndsWith(".extract", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(d => ParseVersion(Path.GetFileName(d)) ?? new Version(0, 0, 0))
                        .ThenByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // With the default keep of 2, 20.1.0 from the example above is deleted; keep 0
                    // deletes every version folder of the kind.
                    foreach (var old in versions.Skip(keep))
                    {
                        try { Directory.Delete(old, recursive: true); } catch { }
                    }

                    // Leftover temp zips and staging folders from interrupted provisions are
                    // always removed, whatever keep is.
                    foreach (var tmp in Directory.GetFiles(kindDir, "*.zip.download"))
                    {
                        try { File.Delete(tmp); } catch { }
                    }
                    foreach (var tmpDir in Directory.GetDirectories(kindDir, "*.extract"))
                    {
                        try { Directory.Delete(tmpDir, recursive: true); } catch { }
                    }
                }
                catch { }
            }
        }

        // ------ currency (node/python semantics: first X.Y.Z in the text)

        private static readonly Regex VersionRegex =
            new Regex(@"(?<a>\d+)\.(?<b>\d+)\.(?<c>\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Takes the first X.Y.Z anywhere in the text, e.g. "Python 3.11.4" gives 3.11.4. "v20.1"
        /// gives null because three parts are required, and a part too large for int fails
        /// TryParse, which also gives null.
        /// </summary>
        public static Version ParseVersion(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var m = VersionRegex.Match(text);
            if (!m.Success) return null;
            return int.TryParse(m.Groups["a"].Value, out var a)
                   && int.TryParse(m.Groups["b"].Value, out var b)
                   && int.TryParse(m.Groups["c"].Value, out var c)
                ? new Version(a, b, c)
                : null;
        }

        /// <summary>
        /// A plain prefix test ignoring case, so any path under the current ShimsDir counts as a
        /// shim.
        /// </summary>
        private static bool IsShimPath(string path) =>
            path.StartsWith(ShimsDir, StringComparison.OrdinalIgnoreCase);

        /// <summary>Run a process capturing stdout/stderr. On timeout the process is
        /// killed and the call returns exit code -1.</summary>
        public static (int ExitCode, string StdOut, string StdErr) RunCapture(
            string fileName,
            IEnumerable<string> args,
            int timeoutMs)
        {
            // Both streams are drained asynchronously from the start, so a child that fills one
            // pipe cannot stall while the other is being read. A start failure such as a missing
            // executable returns -1 with the exception message as stderr.
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = string.Join(" ", args.Select(Quote)),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    var stdTask = p.StandardOutput.ReadToEndAsync();
                    var errTask = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        return (-1, "", "timeout");
                    }
                    // After a successful wait the reads have reached end of stream, so these
                    // results are complete output.
                    return (p.ExitCode, stdTask.GetAwaiter().GetResult(), errTask.GetAwaiter().GetResult());
                }
            }
            catch (Exception ex)
            {
                return (-1, "", ex.Message);
            }
        }

        /// <summary>
        /// Arguments without a space, tab or quote pass unchanged, and an empty one becomes a pair
        /// of quotes. Others are wrapped in quotes after backslashes are doubled and quotes
        /// escaped, e.g. a b becomes "a b".
        /// </summary>
        private static string Quote(string s)
        {
            if (s.Length == 0) return "\"\"";
            if (s.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return s;
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
