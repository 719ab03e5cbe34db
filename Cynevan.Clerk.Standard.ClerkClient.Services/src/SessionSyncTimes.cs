/*
 * Reads the agent server's timestamps. They come as Unix milliseconds, as a number or a numeric
 * string; an ISO 8601 string is read too. Anything else gives null.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class SessionSyncTimes
{
    public static DateTime? ParseUtc(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        switch (value.GetValueKind())
        {
            case JsonValueKind.Number:
                return FromMilliseconds(value.TryGetValue<long>(out var l) ? l : value.GetValue<double>());
            case JsonValueKind.String:
                var text = value.GetValue<string>();
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var ms))
                    return FromMilliseconds(ms);
                if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto))
                    return dto.UtcDateTime;
                return null;
            default:
                return null;
        }
    }

    /// <summary>Zero, negative and out-of-range values count as no time.</summary>
    private static DateTime? FromMilliseconds(double ms)
    {
        if (double.IsNaN(ms) || ms <= 0 || ms > 253402300799999) return null;
        return DateTimeOffset.FromUnixTimeMilliseconds((long)ms).UtcDateTime;
    }
}
