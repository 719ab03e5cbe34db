/*
 * Groups session messages by the local calendar day of their creation time. For each day it
 * reports the message count, the first and last timestamps, the summed input and output tokens,
 * and runs of activity, where messages at most ten minutes apart merge into one run. Build returns
 * the buckets in ascending date order, and ToJson flattens them into one JSON object per day
 * tagged with a session id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>Shared local-day activity buckets: count, real TIME (merged message runs), tokens.</summary>
public static class SessionDayAggregator
{
   /// <summary>
   /// Gaps strictly greater than this many minutes start a new segment, so a gap of exactly 10
   /// minutes still merges.
   /// </summary>
   private const int MergeGapMinutes = 10;

   public sealed class DayBucket
   {
      public DateTime LocalDate { get; set; }
      public int MessageCount { get; set; }
      public DateTime FirstUtc { get; set; }
      public DateTime LastUtc { get; set; }
      public long Tokens { get; set; }

      /// <summary>Merged [start,end] UTC segments (Gap &lt;= 10 min).</summary>
      public List<(DateTime Start, DateTime End)> Segments { get; } = new();
   }

   public static List<DayBucket> Build(IEnumerable<JsonNode?> messages)
   {
      var byDay = new Dictionary<DateTime, List<(DateTime TimeUtc, long Tokens)>>();
      foreach (var m in messages)
      {
         // Messages with no parsable creation time are skipped entirely and add nothing to the
         // count or the tokens.
         var dt = SessionSyncTimes.ParseUtc(m?["info"]?["time"]?["created"]);
         if (dt == null)
            continue;

         long tokens = 0;
         var tok = m?["info"]?["tokens"];
         if (tok != null)
         {
            // Only input and output are summed, and a missing field counts as 0.
            tokens += tok["input"]?.GetValue<long>() ?? 0;
            tokens += tok["output"]?.GetValue<long>() ?? 0;
         }

         // The key is the local date, so two messages a few minutes apart on either side of local
         // midnight land in different buckets even if they share a UTC date.
         var day = dt.Value.ToLocalTime().Date;
         if (!byDay.TryGetValue(day, out var list))
         {
            list = new List<(DateTime, long)>();
            byDay[day] = list;
         }
         list.Add((dt.Value, tokens));
      }

      var buckets = new List<DayBucket>();
      foreach (var kv in byDay.OrderBy(k => k.Key))
      {
         // Each day's list is never empty, because a key is created only when its first item is
         // added, so items[0] below is always valid.
         var items = kv.Value.OrderBy(x => x.TimeUtc).ToList();
         var bucket = new DayBucket
         {
            LocalDate = kv.Key,
            MessageCount = items.Count,
            FirstUtc = items[0].TimeUtc,
            LastUtc = items[items.Count - 1].TimeUtc,
            Tokens = items.Sum(x => x.Tokens),
         };

         // Example: messages at 10:00, 10:05 and 10:20 give a 5-minute gap (merged) and then a
         // 15-minute gap (split), yielding segments [10:00,10:05] and [10:20,10:20]. A lone
         // message yields a zero-length segment.
         var segStart = items[0].TimeUtc;
         var prev = items[0].TimeUtc;
         for (int i = 1; i < items.Count; i++)
         {
            var cur = items[i].TimeUtc;
            var gap = (cur - prev).TotalMinutes;
            if (gap > MergeGapMinutes)
            {
               bucket.Segments.Add((segStart, prev));
               segStart = cur;
            }
            prev = cur;
         }
         // Closes the last open run, which the loop never adds itself.
         bucket.Segments.Add((segStart, prev));

         buckets.Add(bucket);
      }

      return buckets;
   }

   /// <summary>Serialize buckets to a JSON array of activity days.</summary>
   public static JsonArray ToJson(string sessionId, IReadOnlyList<DayBucket> buckets)
   {
      var arr = new JsonArray();
      foreach (var b in buckets)
      {
         var segs = new JsonArray();
         foreach (var (s, e) in b.Segments)
         {
            segs.Add(new JsonObject
            {
               ["s"] = s.Ticks, // Long — JSON number, not string
               ["e"] = e.Ticks,
            });
         }

         // The segment list is embedded as its JSON text, so readers get "segments" as a string
         // holding an array of {s,e} tick pairs. The first and last times use the round-trip "o"
         // format.
         arr.Add(new JsonObject
         {
            ["sessionId"] = sessionId,
            ["date"] = b.LocalDate.ToString("yyyy-MM-dd"),
            ["messageCount"] = b.MessageCount,
            ["firstAt"] = b.FirstUtc.ToString("o"),
            ["lastAt"] = b.LastUtc.ToString("o"),
            ["segments"] = segs.ToJsonString(),
            ["tokens"] = b.Tokens,
         });
      }
      return arr;
   }
}
