/*
 * Reads and writes the small JSON files of the secret stores (handles, grants, approved scripts).
 * A missing or broken file reads as an empty list; a write goes through a temporary file beside
 * the target, as SecretVault does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Cynevan.Clerk.Standard.Secrets
{
    internal static class SecretStoreFile
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static List<T> Read<T>(string path)
        {
            try
            {
                if (!File.Exists(path)) return new List<T>();
                return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path, Encoding.UTF8), JsonOptions) ?? new List<T>();
            }
            catch
            {
                return new List<T>();
            }
        }

        public static void Write<T>(string path, List<T> items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(items, JsonOptions), new UTF8Encoding(false));
            File.Move(tmp, path, true);
        }

        /// <summary>True while the round-trip time has not passed; an unreadable time counts as passed.</summary>
        public static bool IsLive(string expiresAt)
        {
            return DateTimeOffset.TryParse(expiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at) && at > DateTimeOffset.Now;
        }
    }
}
