/*
 * Gets one file part of a chat message from the session service and saves it as a temporary file
 * that can be opened. FetchAsync loads the session's whole message list, picks the part with
 * FindFilePart, decodes its data URL with TryDecodeDataUrl, applies the size limit and hands the
 * bytes to WriteToTemp. Each failure comes back as an AttachmentOpenResult with Ok false and a
 * user-facing message, not as an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Cynevan.Clerk.Standard.Storage;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>
    /// Outcome of FetchAsync: Path is set only when Ok is true, and Fail leaves it null.
    /// </summary>
    public sealed class AttachmentOpenResult
    {
        public bool Ok { get; init; }
        public string Path { get; init; }
        public string Message { get; init; } = "";

        public static AttachmentOpenResult Fail(string message) =>
            new() { Ok = false, Message = message };
    }

    public static class SessionAttachmentService
    {
        /// <summary>
        /// 64 MiB (67,108,864 bytes), compared with the decoded length; larger attachments get
        /// TooLargeMessage.
        /// </summary>
        public const long MaxAttachmentBytes = 64L * 1024 * 1024;
        public const string UnavailableMessage = "附件不可用";
        public const string TooLargeMessage = "附件过大，无法打开";

        public static string AttachmentDir
        {
            get { return Path.Combine(ClerkServices.AppPaths.TempDir, "attachments"); }
        }

        public static async Task<AttachmentOpenResult> FetchAsync(
            HttpClient http,
            string sessionId,
            string messageId,
            string partId,
            CancellationToken ct = default)
        {
            var sid = (sessionId ?? "").Trim();
            var mid = (messageId ?? "").Trim();
            var pid = (partId ?? "").Trim();
            if (http == null || sid.Length == 0 || mid.Length == 0 || pid.Length == 0)
                return AttachmentOpenResult.Fail(UnavailableMessage);

            JsonArray? stream;
            try
            {
                // The request path is relative, so http must carry the session service's
                // BaseAddress. Network errors, a non-success status and unparsable JSON all become
                // UnavailableMessage.
                using var resp = await http.GetAsync("/session/" + Uri.EscapeDataString(sid) + "/message", ct);
                if (!resp.IsSuccessStatusCode) return AttachmentOpenResult.Fail(UnavailableMessage);
                stream = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonArray;
            }
            catch
            {
                return AttachmentOpenResult.Fail(UnavailableMessage);
            }

            if (stream == null) return AttachmentOpenResult.Fail(UnavailableMessage);

            var part = FindFilePart(stream, mid, pid);
            if (part == null) return AttachmentOpenResult.Fail(UnavailableMessage);

            var url = part["url"]?.GetValue<string>() ?? "";
            // Only inline data URLs are handled; a part pointing anywhere else is reported as
            // unavailable.
            if (!url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return AttachmentOpenResult.Fail(UnavailableMessage);

            if (!TryDecodeDataUrl(url, out var bytes) || bytes.Length == 0)
                return AttachmentOpenResult.Fail(UnavailableMessage);
            if (bytes.Length > MaxAttachmentBytes)
                return AttachmentOpenResult.Fail(TooLargeMessage);

            var name = part["filename"]?.GetValue<string>() ?? "";
            var mime = part["mime"]?.GetValue<string>() ?? "";
            if (mime.Length == 0) mime = HistoryTurnBuilder.MimeFromDataUrl(url);

            try
            {
                var path = WriteToTemp(pid, name, mime, bytes);
                return new AttachmentOpenResult { Ok = true, Path = path };
            }
            catch (Exception ex)
            {
                return AttachmentOpenResult.Fail("附件写入失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the file part with partId inside the message whose info.id equals messageId. If
        /// that message has none, it returns the first file part with that id from any message, or
        /// null. Ids compare ordinally and the part type case-insensitively.
        /// </summary>
        static JsonNode? FindFilePart(JsonArray messages, string messageId, string partId)
        {
            JsonNode? any = null;
            foreach (var raw in messages)
            {
                var info = raw?["info"];
                var hit = string.Equals(info?["id"]?.GetValue<string>() ?? "", messageId, StringComparison.Ordinal);
                if (raw?["parts"] is not JsonArray parts) continue;
                foreach (var p in parts)
                {
                    var pid = p?["id"]?.GetValue<string>() ?? "";
                    if (!string.Equals(pid, partId, StringComparison.Ordinal)) continue;
                    var type = p?["type"]?.GetValue<string>() ?? "";
                    if (!string.Equals(type, "file", StringComparison.OrdinalIgnoreCase)) continue;
                    if (hit) return p;
                    any ??= p;
                }
            }
            return any;
        }

        /// <summary>
        /// Splits at the first comma after "data:". A ";base64" marker in the header means Base64;
        /// otherwise the payload is percent-decoded and encoded as UTF-8, so
        /// "data:text/plain,a%20b" yields the 3 bytes of "a b". Malformed input gives false and an
        /// empty array.
        /// </summary>
        internal static bool TryDecodeDataUrl(string url, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            if (string.IsNullOrEmpty(url) ||
                !url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return false;

            var rest = url.Substring(5);
            var comma = rest.IndexOf(',');
            if (comma < 0) return false;
            var meta = rest.Substring(0, comma);
            var payload = rest.Substring(comma + 1);
            try
            {
                if (meta.IndexOf(";base64", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    bytes = Convert.FromBase64String(payload);
                    return true;
                }
                bytes = Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
                return true;
            }
            catch
            {
                bytes = Array.Empty<byte>();
                return false;
            }
        }

        /// <summary>
        /// The file is named after the part id, so opening the same part again returns the existing
        /// non-empty file without rewriting it. New content goes to a .tmp file first and is then
        /// moved into place.
        /// </summary>
        static string WriteToTemp(string partId, string name, string mime, byte[] bytes)
        {
            var dir = AttachmentDir;
            Directory.CreateDirectory(dir);

            var raw = Path.GetExtension(name ?? "") ?? "";
            // Keeps only the letters and digits of the filename's extension and uses them when 1
            // to 10 characters long, so "Report.PDF" gives ".pdf". A missing or longer extension
            // falls back to ExtFromMime.
            var ext = new string(raw.Where(ch => char.IsLetterOrDigit(ch)).ToArray());
            ext = ext.Length > 0 && ext.Length <= 10 ? "." + ext.ToLowerInvariant() : ExtFromMime(mime);

            var file = SafePathSegment.From(partId, "attachment", 100) + ext;
            var target = Path.Combine(dir, file);

            if (File.Exists(target) && new FileInfo(target).Length > 0) return target;

            var tmp = target + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            try
            {
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
            }
            catch
            {
                try { File.Delete(tmp); } catch { }
            }
            return target;
        }

        /// <summary>
        /// Maps a few common MIME types, trimmed and compared case-insensitively, to extensions;
        /// anything else becomes ".bin".
        /// </summary>
        static string ExtFromMime(string mime)
        {
            switch ((mime ?? "").Trim().ToLowerInvariant())
            {
                case "image/png": return ".png";
                case "image/jpeg":
                case "image/jpg": return ".jpg";
                case "image/gif": return ".gif";
                case "image/webp": return ".webp";
                case "image/bmp": return ".bmp";
                case "image/svg+xml": return ".svg";
                case "application/pdf": return ".pdf";
                case "text/plain": return ".txt";
                case "text/markdown": return ".md";
                case "application/json": return ".json";
                default: return ".bin";
            }
        }
    }
}
