/*
 * Holds the data that BuildChunks serializes: a timeline of entries, each either a user message
 * with attachments or an assistant turn, plus totals of skipped parts.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>一段 assistant 回复。</summary>
public sealed class HistoryTurn
{
    public long Time { get; set; }
    public long Dur { get; set; }
    public long StartedAt { get; set; }
    public List<string> Ids { get; } = new();
    public List<string> PartIds { get; } = new();
    public List<string> Visible { get; } = new();
    public List<string> All { get; } = new();
    /// <summary>
    /// Pairs a part id with its JSON state for parts kept for later use. It is internal, so only
    /// this assembly fills it.
    /// </summary>
    internal List<(string PartId, JsonNode State)> LazyAll { get; } = new();
    /// <summary>
    /// BuildChunks joins these strings verbatim into a script array, so each must already be script
    /// text.
    /// </summary>
    public List<string> Parts { get; set; } = new();
    public string Model { get; set; } = "";
    public string Error { get; set; } = "";
    /// <summary>本 turn 被跳过的 part 数量。</summary>
    public int SkippedParts { get; set; }
    /// <summary>本 turn 被跳过的估算字符数。</summary>
    public long SkippedChars { get; set; }
    internal int ProcessParts { get; set; }
    internal long ProcessChars { get; set; }
}

/// <summary>消息附件（图片/文件）。</summary>
public sealed class HistoryAttachment
{
    public string Name { get; set; } = "";
    public string Mime { get; set; } = "";
    public string PartId { get; set; } = "";
    public string MessageId { get; set; } = "";
}

/// <summary>时间线中的一条消息（user 文本或一段 assistant）。</summary>
public sealed class HistoryEntry
{
    public bool IsUser { get; set; }
    public string Text { get; set; } = "";
    public string MsgId { get; set; } = "";
    public long Ts { get; set; }
    /// <summary>用户消息随行的附件。</summary>
    public List<HistoryAttachment> Attachments { get; set; } = new();
    /// <summary>
    /// Set only for assistant entries. BuildChunks reads Turn only when IsUser is false, and user
    /// entries leave it null.
    /// </summary>
    public HistoryTurn Turn { get; set; } = null!;
}

/// <summary>时间线及被跳过的 part 统计。</summary>
public sealed class HistoryTimeline
{
    /// <summary>
    /// Timeline-wide totals of the skipped parts and estimated skipped characters, beside the
    /// per-turn counts kept on HistoryTurn.
    /// </summary>
    public int SkippedParts { get; set; }
    public long SkippedChars { get; set; }
    public List<HistoryEntry> Entries { get; } = new();
    /// <summary>当前时间线中全部 assistant turn。</summary>
    public List<HistoryTurn> Turns { get; } = new();
}
