/*
 * The JSON file behind the small keyed stores (chat dispatches, question queues, concierge
 * overlay): a map from id to entry, read whole and rewritten whole through a temporary file. A
 * missing or unreadable file reads as an empty map; failures are logged under the store's tag and
 * never thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

internal static class JsonMapFile
{
    public static Dictionary<string, T> Read<T>(string path, JsonSerializerOptions options, string tag)
    {
        try
        {
            if (!File.Exists(path)) return new Dictionary<string, T>(StringComparer.Ordinal);
            var map = JsonSerializer.Deserialize<Dictionary<string, T>>(File.ReadAllText(path), options);
            return map == null
                ? new Dictionary<string, T>(StringComparer.Ordinal)
                : new Dictionary<string, T>(map, StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            LogService.Warn(tag + " read failed: " + ex.Message);
            return new Dictionary<string, T>(StringComparer.Ordinal);
        }
    }

    public static void Write<T>(string path, Dictionary<string, T> map, JsonSerializerOptions options, string tag)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(map, options));
            File.Move(tmp, path, true);
        }
        catch (Exception ex)
        {
            LogService.Warn(tag + " write failed: " + ex.Message);
        }
    }
}
