/*
 * Plain result types that carry row counts and byte sizes for the event log table and for stored
 * sessions with their messages and parts, plus the outcomes of cleaning either. The only logic is
 * UsedBytes, which is derived from file size and free pages. Callers fill the settable properties;
 * every number defaults to 0.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Cynevan.Clerk.Standard.ClerkClient.Models;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class EventLogStats
{
    public long EventRows { get; set; }
    public long EventBytes { get; set; }
    public long SessionRows { get; set; }
    public long MessageRows { get; set; }
    public long PartRows { get; set; }
    public long DbBytes { get; set; }
    /// <summary>
    /// The WAL size is kept apart from DbBytes, so UsedBytes never includes it. For example,
    /// DbBytes 10,000,000 and FreeBytes 3,000,000 give UsedBytes 7,000,000; a FreeBytes of
    /// 12,000,000 gives 0.
    /// </summary>
    public long WalBytes { get; set; }

    /// <summary>SQLite 文件里的空闲页（DELETE 后会回到这里，不会立即还给磁盘）。</summary>
    public long FreeBytes { get; set; }

    /// <summary>文件里已使用的字节（`DbBytes − FreeBytes`，不小于 0）。</summary>
    public long UsedBytes => Math.Max(0, DbBytes - FreeBytes);
}

/// <summary>操作事件滚动日志的估算。</summary>
public sealed class EventLogEstimate
{
    public long Rows { get; set; }
    public long Bytes { get; set; }
    public long Sessions { get; set; }
}

/// <summary>滚动日志表的*盘点*。</summary>
public sealed class EventLogInventory
{
    public long Rows { get; set; }
    public long Bytes { get; set; }
    /// <summary>0 = 表为空。</summary>
    public long MinUpdatedMs { get; set; }
    /// <summary>0 = 表为空。</summary>
    public long MaxUpdatedMs { get; set; }
}

/// <summary>一次会话的数据规模。</summary>
public sealed class SessionDataStats
{
    public long Sessions { get; set; }
    public long Messages { get; set; }
    public long Parts { get; set; }
    public long Bytes { get; set; }
}

/// <summary>清理入口要的<i>最小</i>会话标识（id 和 directory）。</summary>
public sealed class SessionRef
{
    /// <summary>
    /// Both values default to empty strings rather than null, so a SessionRef built without them
    /// still holds non-null strings.
    /// </summary>
    public string Id { get; set; } = "";
    public string Directory { get; set; } = "";
}

/// <summary>
/// 会话清理的结果。只有 <see cref="Ok"/> 为真，调用方才该相信 <see cref="DeletedSessions"/> /
/// <see cref="DeletedMessages"/> /<see cref="DeletedEvents"/>。
/// </summary>
public sealed class SessionCleanResult
{
    public bool Ok { get; set; }
    public int DeletedSessions { get; set; }
    public long DeletedMessages { get; set; }
    public long DeletedEvents { get; set; }
    /// <summary>满足保留条件被跳过的会话数，不算 <see cref="Failed"/>。</summary>
    public int Skipped { get; set; }
    /// <summary>
    /// Failed is counted apart from Skipped, so Skipped + Failed + DeletedSessions need not equal
    /// any single input count unless the caller keeps it so.
    /// </summary>
    public int Failed { get; set; }
    public long FreedBytes { get; set; }
    /// <summary>VACUUM 耗时；0 = 未执行（未清除任何数据时跳过）。</summary>
    public double Seconds { get; set; }
    public string? Error { get; set; }
}

/// <summary>滚动日志清理的结果。</summary>
public sealed class EventLogCleanResult
{
    /// <summary>
    /// This type mirrors SessionCleanResult but counts deleted log rows instead of sessions and
    /// messages, and has no Skipped or Failed counters.
    /// </summary>
    public bool Ok { get; set; }
    public long DeletedRows { get; set; }
    /// <summary>实际触及的会话数（<c>DISTINCT session_id</c>；空 session_id 不计）。</summary>
    public int Sessions { get; set; }
    public long FreedBytes { get; set; }
    /// <summary>VACUUM 耗时；未清除任何数据时为 0。</summary>
    public double Seconds { get; set; }
    public string? Error { get; set; }
}
