/*
 * Housekeeping on the agent server's SQLite database: the test builds the file with old and new
 * sessions (one with a sub-session), their messages, parts and event rows, then has the cleaner
 * estimate, list and delete by date, drop events of deleted sessions and compact the file. Also
 * the per-day token counts that the worker reports.
 */
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ClerkClient.Tests;

public class StorageTests
{
    private static void Exec(SqliteConnection c, string sql, params (string, object)[] ps)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in ps) cmd.Parameters.AddWithValue(k, v);
        cmd.ExecuteNonQuery();
    }

    private static void BuildDb(long oldMs, long newMs)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(EventLogCleaner.DbPath)!);
        using var c = new SqliteConnection("Data Source=" + EventLogCleaner.DbPath + ";Pooling=False");
        c.Open();
        Exec(c, "CREATE TABLE session (id TEXT PRIMARY KEY, directory TEXT, parent_id TEXT, time_updated INTEGER)");
        Exec(c, "CREATE TABLE message (id TEXT PRIMARY KEY, session_id TEXT, data TEXT)");
        Exec(c, "CREATE TABLE part (id TEXT PRIMARY KEY, session_id TEXT, data TEXT)");
        Exec(c, "CREATE TABLE event (id INTEGER PRIMARY KEY, session_id TEXT, time_updated INTEGER, data TEXT)");
        foreach (var (id, parent, t) in new (string, object, long)[] { ("old1", DBNull.Value, oldMs), ("old1c", "old1", newMs), ("old2", DBNull.Value, oldMs), ("cur", DBNull.Value, oldMs), ("new1", DBNull.Value, newMs) })
        {
            Exec(c, "INSERT INTO session VALUES ($i, '/w', $p, $t)", ("$i", id), ("$p", parent), ("$t", t));
            Exec(c, "INSERT INTO message VALUES ($m, $i, 'xxxxxxxxxx')", ("$m", "m-" + id), ("$i", id));
            Exec(c, "INSERT INTO part VALUES ($m, $i, 'yyyyy')", ("$m", "p-" + id), ("$i", id));
            Exec(c, "INSERT INTO event (session_id, time_updated, data) VALUES ($i, $t, 'e')", ("$i", id), ("$t", t));
        }
        Exec(c, "INSERT INTO event (session_id, time_updated, data) VALUES ('gone', $t, 'e')", ("$t", newMs));
    }

    [Fact]
    public void EstimatesListsAndDeletesSessionsBeforeADate()
    {
        TestPaths.Use();
        var cutoff = StorageService.CutoffOf(new DateTime(2025, 6, 1));
        BuildDb(cutoff - 86_400_000, cutoff + 86_400_000);
        Assert.True(EventLogCleaner.Exists);

        var est = EventLogCleaner.EstimateSessionsBefore(cutoff, "cur");
        Assert.Equal(2, est.Sessions);          // old1 and old2; cur is the open session
        Assert.Equal(3, est.Messages);          // with old1's sub-session
        Assert.Equal(3, est.Parts);
        Assert.Equal(45, est.Bytes);

        var list = EventLogCleaner.ListSessionsBefore(cutoff, "cur");
        Assert.Equal(new[] { "old1", "old2" }, list.Select(s => s.Id).OrderBy(x => x));
        Assert.All(list, s => Assert.Equal("/w", s.Directory));

        Assert.Equal(2, EventLogCleaner.DeleteEventsFor(list.Select(s => s.Id).ToList()));
        var clean = EventLogCleaner.CleanBefore(cutoff);
        Assert.True(clean.Ok);
        Assert.Equal(1, clean.DeletedRows);     // cur's old event
        Assert.Equal(1, clean.Sessions);
        Assert.Equal(1, EventLogCleaner.PurgeOrphanEvents());

        var stats = EventLogCleaner.ReadFileStats(counts: true);
        Assert.Equal(2, stats.EventRows);       // old1c and new1 are left
        Assert.Equal(5, stats.SessionRows);
        Assert.True(stats.DbBytes > 0);

        var vac = EventLogCleaner.Vacuum(true);
        Assert.True(vac.Ok, vac.Error);
        Assert.True(vac.AfterBytes > 0);
        Assert.True(EventLogCleaner.TryIncrementalVacuum(10));
    }

    [Fact]
    public void MissingDatabaseCountsAsEmpty()
    {
        TestPaths.Use();
        Assert.False(EventLogCleaner.Exists);
        Assert.Empty(EventLogCleaner.ListSessionsBefore(long.MaxValue, null));
        Assert.Equal(0, EventLogCleaner.EstimateSessionsBefore(long.MaxValue, null).Sessions);
        Assert.True(EventLogCleaner.CleanBefore(long.MaxValue).Ok);
        Assert.False(EventLogCleaner.Vacuum(true).Ok);
    }

    [Fact]
    public void TokenUsageAddsSessionGrowthToTodayAndTotal()
    {
        TestPaths.Use();
        TokenUsageStore.SetSession("s1", 100, 10);
        TokenUsageStore.SetSession("s1", 150, 30);   // grew by 50 / 20
        TokenUsageStore.SetSession("s2", 5, 5);

        Assert.Equal((150L, 30L), TokenUsageStore.GetSession("s1"));
        Assert.Equal((155L, 35L), TokenUsageStore.GetToday());
        Assert.Equal((155L, 35L), TokenUsageStore.GetTotal());
        Assert.Equal(new long[] { 155, 35 }, TokenUsageStore.GetDays()[DateTime.Now.ToString("yyyy-MM-dd")]);
    }
}
