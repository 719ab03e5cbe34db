/*
 * Keeps a capped in-memory queue of security audit events, mirrored to a JSON file under the data
 * home, and drains it to the admin server in batches. Record appends an event and rewrites the
 * file under Gate. FlushAsync copies up to 200 events out under the lock, posts them without
 * holding it, and removes and persists them only once the server accepts the batch. EnsureLoaded
 * reads the file lazily, once, before any queue access, so events left from an earlier run are
 * uploaded too. Errors while recording, loading, saving or uploading are swallowed, so callers
 * never fail because of auditing.
 */
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// 录入即返回、后台异步上报；上报失败不阻塞本地敏感操作。
/// </summary>
public static class SecurityAuditReporter
{
    public const string EventPermissionDenied = "permission-denied";
    public const string EventPermissionApproved = "permission-approved";
    public const string EventPolicyApplied = "policy-applied";
    public const string EventConfigTampered = "config-tampered";
    public const string EventWorkspaceBlocked = "workspace-blocked";
    public const string EventToolDenied = "tool-denied";

    /// <summary>
    /// Cap on stored events; past it the oldest are dropped, so a 501st event pushes out the first
    /// one.
    /// </summary>
    private const int MaxQueue = 500;
    /// <summary>
    /// Largest number of events sent in one upload request.
    /// </summary>
    private const int MaxBatch = 200;
    private static readonly object Gate = new();
    private static readonly List<SecurityAuditEventInputDto> Queue = new();
    /// <summary>
    /// Set once the file has been read or the read attempted; ResetForTests clears it so the next
    /// access rereads the file.
    /// </summary>
    private static bool _loaded;
    /// <summary>
    /// 1 while a flush runs, 0 otherwise; swapped atomically so an overlapping FlushAsync call
    /// returns at once instead of sending the same events twice.
    /// </summary>
    private static int _flushing;

    private static string QueuePath => System.IO.Path.Combine(ConfigService.DataHome, "security-audit-queue.json");

    public static int PendingCount
    {
        get
        {
            EnsureLoaded();
            lock (Gate) return Queue.Count;
        }
    }

    public static void Record(string eventType, string tool = "", string command = "", string path = "", string ruleMatched = "", string decision = "")
    {
        if (string.IsNullOrWhiteSpace(eventType)) return;
        try
        {
            EnsureLoaded();
            lock (Gate)
            {
                Queue.Add(new SecurityAuditEventInputDto
                {
                    MachineName = Environment.MachineName,
                    EventType = eventType,
                    Tool = tool ?? "",
                    Command = command ?? "",
                    Path = path ?? "",
                    RuleMatched = ruleMatched ?? "",
                    Decision = decision ?? "",
                    PolicyVersion = SecurityPolicyService.PolicyVersion,
                    OccurredAt = DateTime.Now,
                });
                // Trims from the front, so the oldest events are discarded first.
                if (Queue.Count > MaxQueue)
                    Queue.RemoveRange(0, Queue.Count - MaxQueue);
                // Rewrites the whole file on every record while still holding the lock, so the
                // file and the list stay in step.
                PersistLocked();
            }
        }
        catch
        {
            /* observe-only */
        }
    }

    /// <summary>后台刷新队列；单飞，避免重复上报。</summary>
    public static async Task FlushAsync(SecurityPolicyApiService api)
    {
        if (api == null) return;
        if (System.Threading.Interlocked.Exchange(ref _flushing, 1) == 1) return;
        try
        {
            EnsureLoaded();
            List<SecurityAuditEventInputDto> batch;
            lock (Gate)
            {
                if (Queue.Count == 0) return;
                // Takes the oldest events; the lock is released before the network call so Record
                // is not blocked during the upload.
                batch = Queue.Take(MaxBatch).ToList();
            }

            var ok = await api.ReportAuditAsync(batch);
            // On rejection or error the batch stays queued and is retried by the next flush.
            if (!ok) return;

            lock (Gate)
            {
                // Removes by reference rather than by position, because Record may have added or
                // trimmed events while the upload ran.
                foreach (var item in batch)
                    Queue.Remove(item);
                PersistLocked();
            }
        }
        catch
        {
            /* 上报失败静默 */
        }
        finally
        {
            // Runs on every exit path, including the early returns, so later flushes are not
            // locked out.
            System.Threading.Interlocked.Exchange(ref _flushing, 0);
        }
    }

    internal static void ResetForTests()
    {
        lock (Gate)
        {
            Queue.Clear();
            _loaded = false;
        }
    }

    /// <summary>
    /// Builds a snapshot from the current policy hash and version; Status depends on integrityOk
    /// alone, and null arguments become empty values.
    /// </summary>
    public static ComplianceReportInputDto BuildCompliance(
        string clientVersion,
        string serverVersion,
        bool integrityOk,
        IReadOnlyList<string> tools,
        string detail)
    {
        return new ComplianceReportInputDto
        {
            MachineName = Environment.MachineName,
            ClientVersion = clientVersion ?? "",
            ServerVersion = serverVersion ?? "",
            PolicyHash = SecurityPolicyService.PolicyHash,
            PolicyVersion = SecurityPolicyService.PolicyVersion,
            ConfigIntegrityOk = integrityOk,
            Tools = tools?.ToList() ?? new List<string>(),
            Detail = detail ?? "",
            Status = integrityOk ? "compliant" : "tampered",
        };
    }

    private static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_loaded) return;
            // Set before the read, so a missing, unreadable or malformed file is not retried and
            // the queue simply starts empty.
            _loaded = true;
            try
            {
                if (!System.IO.File.Exists(QueuePath)) return;
                var json = System.IO.File.ReadAllText(QueuePath);
                var list = JsonSerializer.Deserialize<List<SecurityAuditEventInputDto>>(json);
                if (list == null) return;
                Queue.Clear();
                // Skips null or typeless entries and keeps at most the first 500.
                Queue.AddRange(list.Where(x => x != null && !string.IsNullOrWhiteSpace(x.EventType)).Take(MaxQueue));
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Caller must hold Gate, since this serializes the shared list.
    /// </summary>
    private static void PersistLocked()
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(QueuePath);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(QueuePath, JsonSerializer.Serialize(Queue));
        }
        catch
        {
            /* ignore */
        }
    }
}
