/*
 * Housekeeping on the local agent server's SQLite database (data folder\opencode\opencode.db):
 * file and row statistics, estimating and listing the sessions last updated before a cutoff,
 * deleting the rolling event log by age or by session, purging events of sessions that no longer
 * exist, and compacting the file. The tables read are session (id, directory, parent_id,
 * time_updated), message and part (session_id, data), and event (session_id, time_updated, data);
 * times are Unix milliseconds. A missing table or file counts as empty. Sessions themselves are
 * deleted through the server's HTTP API (the caller does that), never here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class EventLogCleaner
{
    /// <summary>Outcome of compacting the database; RestartError is filled by the caller that restarts the server.</summary>
    public sealed class VacuumResult
    {
        public bool Ok { get; set; }
        public long BeforeBytes { get; set; }
        public long AfterBytes { get; set; }
        public string? Error { get; set; }
        public string? RestartError { get; set; }
    }

    /// <summary>Root sessions (no parent) updated before $cutoff, other than $exclude, and all their descendants.</summary>
    private const string OldSessionsCte =
        "WITH RECURSIVE old(id) AS (" +
        " SELECT id FROM session WHERE parent_id IS NULL AND time_updated < $cutoff AND id <> $exclude" +
        " UNION SELECT s.id FROM session s JOIN old ON s.parent_id = old.id) ";

    public static string DbPath => Path.Combine(ConfigService.DataHome, "opencode", "opencode.db");

    public static bool Exists => File.Exists(DbPath);

    /// <summary>Database file plus its write-ahead log, in bytes.</summary>
    public static long TotalBytes => FileLength(DbPath) + FileLength(DbPath + "-wal");

    /// <summary>File sizes and free pages; with counts, also the row counts and event bytes.</summary>
    public static EventLogStats ReadFileStats(bool counts = false)
    {
        var st = new EventLogStats { DbBytes = FileLength(DbPath), WalBytes = FileLength(DbPath + "-wal") };
        if (!Exists) return st;
        using var conn = Open();
        st.FreeBytes = Scalar(conn, "PRAGMA freelist_count") * Scalar(conn, "PRAGMA page_size");
        if (counts)
        {
            st.EventRows = Scalar(conn, "SELECT COUNT(*) FROM event");
            st.EventBytes = Scalar(conn, "SELECT COALESCE(SUM(length(data)), 0) FROM event");
            st.SessionRows = Scalar(conn, "SELECT COUNT(*) FROM session");
            st.MessageRows = Scalar(conn, "SELECT COUNT(*) FROM message");
            st.PartRows = Scalar(conn, "SELECT COUNT(*) FROM part");
        }
        return st;
    }

    /// <summary>Size of all stored sessions: counts and the bytes of their messages and parts.</summary>
    public static SessionDataStats ReadSessionStats()
    {
        var st = new SessionDataStats();
        if (!Exists) return st;
        using var conn = Open();
        st.Sessions = Scalar(conn, "SELECT COUNT(*) FROM session");
        st.Messages = Scalar(conn, "SELECT COUNT(*) FROM message");
        st.Parts = Scalar(conn, "SELECT COUNT(*) FROM part");
        st.Bytes = Scalar(conn, "SELECT COALESCE(SUM(length(data)), 0) FROM message")
                   + Scalar(conn, "SELECT COALESCE(SUM(length(data)), 0) FROM part");
        return st;
    }

    /// <summary>
    /// What deleting the root sessions last updated before cutoffMs (keeping excludeSessionId)
    /// would remove: root session count, and messages, parts and bytes including sub-sessions.
    /// </summary>
    public static SessionDataStats EstimateSessionsBefore(long cutoffMs, string? excludeSessionId)
    {
        var st = new SessionDataStats();
        if (!Exists) return st;
        using var conn = Open();
        var p = Params(cutoffMs, excludeSessionId);
        st.Sessions = Scalar(conn, "SELECT COUNT(*) FROM session WHERE parent_id IS NULL AND time_updated < $cutoff AND id <> $exclude", p);
        st.Messages = Scalar(conn, OldSessionsCte + "SELECT COUNT(*) FROM message WHERE session_id IN (SELECT id FROM old)", p);
        st.Parts = Scalar(conn, OldSessionsCte + "SELECT COUNT(*) FROM part WHERE session_id IN (SELECT id FROM old)", p);
        st.Bytes = Scalar(conn, OldSessionsCte + "SELECT COALESCE(SUM(length(data)), 0) FROM message WHERE session_id IN (SELECT id FROM old)", p)
                   + Scalar(conn, OldSessionsCte + "SELECT COALESCE(SUM(length(data)), 0) FROM part WHERE session_id IN (SELECT id FROM old)", p);
        return st;
    }

    /// <summary>Root sessions last updated before cutoffMs, oldest first, without excludeSessionId.</summary>
    public static List<SessionRef> ListSessionsBefore(long cutoffMs, string? excludeSessionId, CancellationToken ct = default)
    {
        var list = new List<SessionRef>();
        if (!Exists) return list;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, COALESCE(directory, '') FROM session WHERE parent_id IS NULL AND time_updated < $cutoff AND id <> $exclude ORDER BY time_updated";
        foreach (var (k, v) in Params(cutoffMs, excludeSessionId)) cmd.Parameters.AddWithValue(k, v);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            ct.ThrowIfCancellationRequested();
            list.Add(new SessionRef { Id = r.GetString(0), Directory = r.GetString(1) });
        }
        return list;
    }

    /// <summary>Deletes the event rows of the given sessions, 200 ids a statement; returns the rows deleted.</summary>
    public static long DeleteEventsFor(IReadOnlyList<string> sessionIds, Action<string>? progress = null, CancellationToken ct = default)
    {
        if (!Exists || sessionIds.Count == 0) return 0;
        using var conn = Open();
        long deleted = 0;
        for (var i = 0; i < sessionIds.Count; i += 200)
        {
            ct.ThrowIfCancellationRequested();
            var batch = sessionIds.Skip(i).Take(200).ToList();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM event WHERE session_id IN (" + string.Join(",", batch.Select((_, j) => "$s" + j)) + ")";
            for (var j = 0; j < batch.Count; j++) cmd.Parameters.AddWithValue("$s" + j, batch[j]);
            try { deleted += cmd.ExecuteNonQuery(); }
            catch (SqliteException ex) when (IsNoTable(ex)) { return deleted; }
            progress?.Invoke($"已清理 {deleted} 条事件记录…");
        }
        return deleted;
    }

    /// <summary>Deletes event rows last updated before cutoffMs (long.MaxValue: all of them).</summary>
    public static EventLogCleanResult CleanBefore(long cutoffMs)
    {
        var res = new EventLogCleanResult();
        if (!Exists) { res.Ok = true; return res; }
        try
        {
            using var conn = Open();
            long free() => Scalar(conn, "PRAGMA freelist_count") * Scalar(conn, "PRAGMA page_size");
            var freeBefore = free();
            var p = Params(cutoffMs, null);
            res.Sessions = (int)Scalar(conn, "SELECT COUNT(DISTINCT session_id) FROM event WHERE time_updated < $cutoff AND COALESCE(session_id, '') <> ''", p);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM event WHERE time_updated < $cutoff";
                cmd.Parameters.AddWithValue("$cutoff", cutoffMs);
                try { res.DeletedRows = cmd.ExecuteNonQuery(); }
                catch (SqliteException ex) when (IsNoTable(ex)) { }
            }
            res.FreedBytes = Math.Max(0, free() - freeBefore);
            res.Ok = true;
        }
        catch (Exception ex) { res.Error = ex.Message; }
        return res;
    }

    /// <summary>Deletes event rows whose session no longer exists; returns the rows deleted.</summary>
    public static long PurgeOrphanEvents()
    {
        if (!Exists) return 0;
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM event WHERE COALESCE(session_id, '') <> '' AND session_id NOT IN (SELECT id FROM session)";
            return cmd.ExecuteNonQuery();
        }
        catch { return 0; }
    }

    /// <summary>Returns up to maxPages free pages to the disk; works only once the file is in incremental auto-vacuum mode.</summary>
    public static bool TryIncrementalVacuum(int maxPages)
    {
        if (!Exists) return false;
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA incremental_vacuum(" + Math.Max(1, maxPages) + ")";
            cmd.ExecuteNonQuery();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Compacts the file. full rebuilds it with VACUUM (and switches it to incremental
    /// auto-vacuum, so TryIncrementalVacuum works afterwards); otherwise only free pages are
    /// returned. The server must be stopped first, or the file is locked.
    /// </summary>
    public static VacuumResult Vacuum(bool full, CancellationToken ct = default)
    {
        var res = new VacuumResult { BeforeBytes = TotalBytes };
        if (!Exists) { res.Error = "数据库文件不存在"; return res; }
        try
        {
            ct.ThrowIfCancellationRequested();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandTimeout = 0;
                cmd.CommandText = full
                    ? "PRAGMA auto_vacuum = INCREMENTAL; VACUUM; PRAGMA wal_checkpoint(TRUNCATE);"
                    : "PRAGMA incremental_vacuum; PRAGMA wal_checkpoint(TRUNCATE);";
                cmd.ExecuteNonQuery();
            }
            res.AfterBytes = TotalBytes;
            res.Ok = true;
        }
        catch (Exception ex) { res.Error = ex.Message; }
        return res;
    }

    private static SqliteConnection Open()
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = DbPath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
            DefaultTimeout = 30,
        }.ToString());
        conn.Open();
        return conn;
    }

    private static (string, object)[] Params(long cutoffMs, string? exclude) =>
        new (string, object)[] { ("$cutoff", cutoffMs), ("$exclude", exclude ?? "") };

    /// <summary>First column of the first row as a number; 0 when the table is missing or the value is null.</summary>
    private static long Scalar(SqliteConnection conn, string sql, (string, object)[]? ps = null)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (k, v) in ps ?? Array.Empty<(string, object)>()) cmd.Parameters.AddWithValue(k, v);
            var o = cmd.ExecuteScalar();
            return o is null or DBNull ? 0 : Convert.ToInt64(o);
        }
        catch (SqliteException ex) when (IsNoTable(ex)) { return 0; }
    }

    private static bool IsNoTable(SqliteException ex) =>
        ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("no such column", StringComparison.OrdinalIgnoreCase);

    private static long FileLength(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; } catch { return 0; }
    }
}
