/*
 * Pops a session into its own chat window, reclaims sessions that look stuck in generation,
 * uploads history in batches, builds the session list and looks up local skills in the skill
 * market. The watchdog works in two passes over the shared `_sessionStreams` map.
 * `CollectStalledSessions` fills a list of dead ids, using `_staleStreamingHits` as a per-session
 * counter. `ReclaimStalledSessions` then resets each of those streams and resumes it.
 * `SessionSyncBatch` and `MarketSkillLookup` keep state across calls: the batch holds pending sync
 * cursors until a send succeeds, and the lookup fetches each remote list at most once.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Remote;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using ComboBox = System.Windows.Controls.ComboBox;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Button = System.Windows.Controls.Button;
using Path = System.IO.Path;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        // ── 会话弹出窗口 ──
        void OpenSessionPopout(string sessionId, CoreWebView2Environment env)
        {
            // At most one popout exists per session id, so a second request only brings the
            // existing window to the front.
            if (_popouts.ContainsKey(sessionId))
            {
                _popouts[sessionId].ActivateWindow();
                return;
            }

            // The title falls back in order: the in-memory list entry, then the stored session
            // title, then a fixed default. This way the window never opens with a blank title.
            var title = Sessions.FirstOrDefault(x => x.Id == sessionId)?.Title;
            if (string.IsNullOrWhiteSpace(title))
                title = ConfigService.GetSessionTitle(sessionId);
            if (string.IsNullOrWhiteSpace(title))
                title = "会话";

            // When the popped-out session is the one shown in the main window, the main view
            // leaves it for the welcome page.
            if (string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
                GoWelcomePage();

            var window = new ChatWindow(this, sessionId, title, env);
            PositionPopupWindow(window);
            // The window is registered before it is shown, so a repeated call made while it is
            // opening finds it in `_popouts`.
            _popouts[sessionId] = window;
            window.Show();
            window.ActivateWindow();
            PushUiState();
        }

        // ── Watchdog：回收卡死的生成中会话 ──
        void ReclaimStalledSessions(List<string> dead)
        {
            foreach (var sessionId in dead)
            {
                // The hit counter is cleared first, so a session that is reclaimed, or skipped
                // because it already stopped, starts counting from zero next time.
                _staleStreamingHits.Remove(sessionId);
                var state = StreamsFor(sessionId);
                // Streaming is checked again because the state may have finished between
                // collection and this pass; such sessions are skipped without any reset.
                if (!state.Streaming) continue;

                var reason = StallPolicy.Reason(state.RunningToolCount > 0);
                LogService.Warn("[Watchdog] " + sessionId + ": 显示生成中但" + reason + "没有任何事件，判定卡死 → 中断并自动续跑");
                // Only the session shown in the main window gets the page scripts and clears
                // `IsProcessing`. For other sessions only the stored stream state is reset. The
                // page is told to flush pending delta text before the assistant message is
                // finished.
                if (sessionId == _sessionId)
                {
                    _window?.RunScriptAsync("flushDelta()");
                    _window?.RunScriptAsync("finishAssistant()");
                    IsProcessing = false;
                }
                state.Reset();
                RefreshSessionAskState(sessionId);
                // `Remove` returns true only when the queue was waiting on this session's stream,
                // and only then is a queue drain scheduled after 500 ms.
                if (_queueHeldStreaming.Remove(sessionId))
                    ScheduleQueueDrain(sessionId, 500);
                // The resume task is started but not awaited, so the loop reclaims every dead
                // session without waiting for any resume.
                AutoResumeAfterInterruptAsync(sessionId, reason);
            }
            // UI state is pushed once after the loop, even when the list was empty.
            PushUiState();
        }

        /// <summary>
        /// Every branch that does not count as a stall clears the session's counter, so the count
        /// only grows over consecutive checks. Task sessions, concierge sessions and sessions whose
        /// queue holds the stream are never collected.
        /// </summary>
        void CollectStalledSessions(DateTime now, List<string> dead)
        {
            foreach (var pair in _sessionStreams)
            {
                var sessionId = pair.Key;
                var state = pair.Value;
                if (string.IsNullOrEmpty(sessionId) || !state.Streaming)
                {
                    _staleStreamingHits.Remove(sessionId);
                }
                else if (ConfigService.IsTaskSession(sessionId))
                {
                    _staleStreamingHits.Remove(sessionId);
                }
                else if (ConfigService.IsConciergeSession(sessionId))
                {
                    _staleStreamingHits.Remove(sessionId);
                }
                else if (_queueHeldStreaming.Contains(sessionId))
                {
                    _staleStreamingHits.Remove(sessionId);
                }
                else
                {
                    bool hasAsks = state.PendingAsks.Count > 0;
                    bool toolRunning = state.RunningToolCount > 0;
                    // Idle time is measured from the stream's last event. `StallPolicy` decides
                    // from that time, pending asks and running tools whether the session is a
                    // candidate.
                    double idleSeconds = (now - state.LastEventUtc).TotalSeconds;
                    if (!StallPolicy.IsReclaim(hasAsks, toolRunning, idleSeconds))
                    {
                        _staleStreamingHits.Remove(sessionId);
                    }
                    else
                    {
                        // A missing key leaves `hits` at 0, so the first positive check gives 1.
                        // With a threshold of 1, that first check already adds the id to `dead`.
                        _staleStreamingHits.TryGetValue(sessionId, out var hits);
                        hits++;
                        _staleStreamingHits[sessionId] = hits;
                        if (hits >= 1)
                            dead.Add(sessionId);
                    }
                }
            }
        }

        /// <summary>
        /// Restarts the idle clock of every streaming session at `now` and drops all counters.
        /// After this, idle time counts from zero and no session is reclaimed until `StallPolicy`
        /// again finds it idle for long enough.
        /// </summary>
        void ResetStreamingClocks(DateTime now)
        {
            foreach (var pair in _sessionStreams)
            {
                if (pair.Value.Streaming)
                    pair.Value.LastEventUtc = now;
            }
            _staleStreamingHits.Clear();
        }

        // ── 会话同步批次 ──
        sealed class SessionSyncBatch
        {
            /// <summary>
            /// The batch collects sessions, messages and session days for one upload. `BatchCursor`
            /// and `BatchUpdated` hold the cursor values for what is in the batch. They are copied
            /// into the shared `Cursor` and `LastSyncedUpdated` maps only after the server accepts
            /// the upload.
            /// </summary>
            public JsonArray Messages = new JsonArray();
            public JsonArray Sessions = new JsonArray();
            public JsonArray SessionDays = new JsonArray();
            public bool TokenSent;
            public AgentDataPolicySnapshot Policy = null!;
            public JsonArray TokenDaysJson = null!;
            public AgentSessionApiService Api = null!;
            public Dictionary<string, string> BatchCursor = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> Cursor = null!;
            public Dictionary<string, long> BatchUpdated = new Dictionary<string, long>(StringComparer.Ordinal);
            public Dictionary<string, long> LastSyncedUpdated = null!;
            public List<string> OverlayIds = new List<string>();
            public int Count;
            public HashSet<string> SessionIds = new HashSet<string>(StringComparer.Ordinal);
            public long Chars;

            public async Task FlushAsync(bool forceFlush)
            {
                // An empty batch is skipped unless the flush is forced. A forced empty flush still
                // sends once while `TokenSent` is false, which lets token days go out even with no
                // history changes.
                bool empty = Messages.Count == 0 && Sessions.Count == 0 && SessionDays.Count == 0;
                if (!forceFlush && empty) return;
                if (empty && TokenSent) return;

                var payload = new JsonObject
                {
                    ["machineName"] = Environment.MachineName,
                    ["sessions"] = Sessions,
                    ["messages"] = Messages,
                };
                // Token days are attached only to the first send of this batch object, and only
                // when the data policy allows machine usage upload.
                if (!TokenSent && Policy.MachineUsageUpload)
                    payload["tokenDays"] = TokenDaysJson;
                if (SessionDays.Count > 0)
                    payload["sessionDays"] = SessionDays;

                // If the call throws, the code below does not run. Cursors stay unsaved and the
                // collected items stay in the batch.
                var json = payload.ToJsonString();
                payload.Clear();
                await Api.SyncAsync(json);
                // `TokenSent` becomes true even when policy kept `tokenDays` out of the payload,
                // so later sends never include it.
                TokenSent = true;

                foreach (var pair in BatchCursor)
                    Cursor[pair.Key] = pair.Value;
                foreach (var pair in BatchUpdated)
                    LastSyncedUpdated[pair.Key] = pair.Value;

                // Overlays are marked synced and cursors saved only here, after a successful
                // upload, so nothing is recorded as synced before the server has it.
                ConciergeOverlayStore.MarkSynced(OverlayIds);
                SessionSyncStore.Save(Cursor);
                SessionSyncStore.SaveUpdated(LastSyncedUpdated);

                // `Count` counts successful uploads. The arrays are replaced rather than cleared,
                // so the next batch starts from fresh, parentless arrays.
                Count++;
                Sessions = new JsonArray();
                Messages = new JsonArray();
                SessionDays = new JsonArray();
                OverlayIds = new List<string>();
                BatchCursor = new Dictionary<string, string>(StringComparer.Ordinal);
                BatchUpdated = new Dictionary<string, long>(StringComparer.Ordinal);
                SessionIds = new HashSet<string>(StringComparer.Ordinal);
                Chars = 0L;
            }

            public void AddSessionMeta(JsonObject meta, string sessionId)
            {
                // `SessionIds` keeps one meta entry per session within a batch. The deep clone
                // gives a parentless copy, so a `meta` node that already has a parent can still be
                // added.
                if (SessionIds.Add(sessionId))
                    Sessions.Add(meta.DeepClone());
            }
        }

        static bool IsSameMachine(JsonNode? node, string machine)
        {
            // Compares `machineName` without regard to case; a null node or a missing field yields
            // null, which matches only a null `machine`.
            return string.Equals(node?["machineName"]?.GetValue<string>(), machine, StringComparison.OrdinalIgnoreCase);
        }

        // ── 会话列表标记 ──
        static SessionListRules.StreamFlags ToStreamFlags((SessionInfo, JsonObject, long) entry, HashSet<string> runningSet)
        {
            // The running flag comes from membership of the session id in `runningSet`, and the
            // tuple's third item is passed through unchanged.
            return new SessionListRules.StreamFlags(runningSet.Contains(entry.Item1.Id), entry.Item3);
        }

        static SessionListRules.StreamFlags FlagsFor(Dictionary<string, SessionListRules.StreamFlags> flags, string id)
        {
            // Uses the indexer, so an id missing from `flags` throws `KeyNotFoundException`
            // instead of returning a default.
            return flags[id];
        }

        static bool IsEnabledModel(ModelInfo model, string modelId)
        {
            // A model matches only on an exact, case-sensitive id and only while it is not
            // disabled.
            return string.Equals(model.Id, modelId, StringComparison.Ordinal) && !model.Disabled;
        }

        // ── 历史记录快照 ──
        sealed class HistorySnapshot
        {
            /// <summary>
            /// `Parse` fills these fields from `Json`, and it must run before `BuildTimeline`,
            /// which reads `Messages`. If `Json` parses to null, `Parse` returns early and the
            /// other fields keep their defaults.
            /// </summary>
            public JsonArray? Messages;
            public string Json = "";
            public long SessionInput;
            public long SessionOutput;
            public long TurnStart;
            public bool ServerRunning;
            public bool TailIncomplete;
            public bool TailToolRunning;
            public long LastCompleted;
            public long LastActivityMs;
            public HistoryTimeline? Timeline;
            public bool SkipProcess;

            public void Parse()
            {
                Messages = JsonNode.Parse(Json)?.AsArray();
                if (Messages == null) return;

                // Token counts are summed over assistant messages only, and a missing input or
                // output count adds 0.
                foreach (var message in Messages)
                {
                    if (message?["info"]?["role"]?.GetValue<string>() == "assistant")
                    {
                        SessionInput += message?["info"]?["tokens"]?["input"]?.GetValue<long>() ?? 0;
                        SessionOutput += message?["info"]?["tokens"]?["output"]?.GetValue<long>() ?? 0;
                    }
                }

                // Scans backward for the latest user message, whose creation time marks the start
                // of the current turn; with no user message `TurnStart` stays 0.
                for (int i = Messages.Count - 1; i >= 0; i--)
                {
                    if (Messages[i]?["info"]?["role"]?.GetValue<string>() == "user")
                    {
                        TurnStart = Messages[i]?["info"]?["time"]?["created"]?.GetValue<long>() ?? 0;
                        break;
                    }
                }

                ServerRunning = HistoryTurnBuilder.IsLastTurnRunning(Messages);
                TailIncomplete = HistoryTurnBuilder.IsLastAssistantIncomplete(Messages);
                TailToolRunning = HistoryTurnBuilder.IsLastTurnToolRunning(Messages);
                LastCompleted = HistoryTurnBuilder.LastAssistantCompleted(Messages);
                LastActivityMs = HistoryTurnBuilder.LastActivityMillis(Messages);
            }

            public HistoryTimeline BuildTimeline(bool keepTail)
            {
                // Stores the built timeline in `Timeline` as well as returning it. `SkipProcess`
                // and `keepTail` are passed through to `HistoryTurnBuilder.Build`.
                return Timeline = HistoryTurnBuilder.Build(Messages, SkipProcess, true, keepTail);
            }
        }

        // ── 延迟刷新会话列表 ──
        async Task ReloadSessionsAfterDelayAsync(int delayMs, CancellationTokenSource cts)
        {
            try
            {
                // Cancelling during the delay ends the method quietly through the catch below.
                await Task.Delay(delayMs, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // A second check catches a cancel that came after the delay had already finished.
            if (cts.IsCancellationRequested) return;
            var app = System.Windows.Application.Current;
            // There is no application object during shutdown, so the reload is skipped. Otherwise
            // `LoadSessionsAsync` is started on the UI dispatcher.
            if (app == null) return;
            await app.Dispatcher.InvokeAsync(() => LoadSessionsAsync());
        }

        // ── 会话列表构建 ──
        sealed class SessionListBuilder
        {
            public JsonArray Nodes = null!;
            public string ConciergeDir = "";
            public string CurrentDir = "";
            public bool HasPendingTitle;
            public PinnedSessionBackfill.Result PinnedBackfill = null!;
            public List<SessionInfo> PinnedExtras = new List<SessionInfo>();
            public HashSet<string> CurrentDirIds = null!;
            public MainViewModel Owner = null!;

            public SessionInfo? ToSessionInfo(JsonNode? node, bool forceVisible)
            {
                // Backslashes become forward slashes and trailing slashes are trimmed before the
                // case-insensitive comparisons. This makes the concierge match and the
                // `CurrentDir` prefix test independent of path style.
                var directory = (node?["directory"]?.GetValue<string>() ?? "").Replace('\\', '/').TrimEnd('/');
                var id = node?["id"]?.GetValue<string>() ?? "";
                bool isConciergeDir = string.Equals(directory, ConciergeDir, StringComparison.OrdinalIgnoreCase);
                if (!directory.StartsWith(CurrentDir, StringComparison.OrdinalIgnoreCase))
                    return null;
                // In message space, a session is listed only if it has a stored message kind or
                // lives in the concierge directory.
                if (Owner._messageSpace && string.IsNullOrEmpty(ConfigService.GetMessageKind(id)) && !isConciergeDir)
                    return null;

                long created = node?["time"]?["created"]?.GetValue<long>() ?? 0;
                // A missing update time falls back to the creation time, and a session naming
                // itself as parent is treated as having no parent.
                long updated = node?["time"]?["updated"]?.GetValue<long>() ?? created;
                var rawTitle = node?["title"]?.GetValue<string>() ?? "";
                var parentId = node?["parentID"]?.GetValue<string>() ?? "";
                if (parentId == id) parentId = "";
                bool isChild = !string.IsNullOrEmpty(parentId);

                // `ResolveTitle` decides visibility. A null title hides the session, and a pending
                // result sets `HasPendingTitle` even when the session is hidden.
                var (title, pending) = SessionListRules.ResolveTitle(created, updated, rawTitle, isChild, isConciergeDir, forceVisible, ConfigService.GetSessionTitle(id));
                if (pending) HasPendingTitle = true;
                if (title == null) return null;

                // Unix millisecond times are shown in local time as month-day hour:minute for
                // start and end.
                var start = DateTimeOffset.FromUnixTimeMilliseconds(created).LocalDateTime;
                var end = DateTimeOffset.FromUnixTimeMilliseconds(updated).LocalDateTime;
                return new SessionInfo
                {
                    Id = id,
                    Title = title,
                    DisplayTime = string.Format("{0:MM-dd HH:mm} ~ {1:MM-dd HH:mm}", start, end),
                    StartTime = created,
                    EndTime = updated,
                    ParentId = parentId,
                    Opened = ConfigService.IsSessionOpened(id) || updated < Owner._appStartMs,
                    IsTask = ConfigService.IsTaskSession(id),
                    IsConcierge = ConfigService.IsConciergeSession(id),
                    MessageKind = ConfigService.GetMessageKind(id),
                    IsPinned = ConfigService.IsSessionPinned(id),
                    IsArchived = ConfigService.IsSessionArchived(id),
                };
            }

            public void CollectPinnedExtras()
            {
                foreach (var node in PinnedBackfill.Nodes)
                {
                    // Backfilled pinned nodes are forced visible, though they are still dropped if
                    // they fail the directory or message-space filters.
                    var info = ToSessionInfo(node, true);
                    if (info != null)
                        PinnedExtras.Add(info);
                }
            }

            public void RemoveSessionsOutsideDirectory()
            {
                // The loop walks backward so that `RemoveAt` does not shift items that have not
                // been checked yet.
                for (int i = Owner.Sessions.Count - 1; i >= 0; i--)
                {
                    if (!CurrentDirIds.Contains(Owner.Sessions[i].Id))
                        Owner.Sessions.RemoveAt(i);
                }
            }

            public void UpsertSessions()
            {
                // Nodes are upserted newest-updated first, and pinned sessions are forced visible.
                foreach (var node in Nodes.OrderByDescending(x => x?["time"]?["updated"]?.GetValue<long>() ?? 0))
                {
                    var id = node?["id"]?.GetValue<string>() ?? "";
                    var info = ToSessionInfo(node, ConfigService.IsSessionPinned(id));
                    if (info != null)
                        Owner.UpsertSession(info);
                }
                // Pinned backfill entries are upserted after all the regular nodes.
                foreach (var info in PinnedExtras)
                    Owner.UpsertSession(info);
            }
        }

        // ── 技能市场查找 ──
        sealed class MarketSkillLookup
        {
            public bool SubmissionsLoaded;
            public SkillApiService Api = null!;
            public List<MySkillSubmissionItem>? Submissions;
            public bool CatalogLoaded;
            public List<MarketSkillItem>? Catalog;

            public async Task<(bool, MySkillSubmissionItem?)> FindSubmissionAsync(string skillId)
            {
                // The loaded flag is set before the fetch, so a failed fetch is never retried by
                // this instance and `Submissions` stays null.
                if (!SubmissionsLoaded)
                {
                    SubmissionsLoaded = true;
                    try
                    {
                        Submissions = await Api.ListMySubmissionsAsync();
                    }
                    catch (Exception ex)
                    {
                        DebugLog("Market submissions fetch failed: " + ex.Message);
                    }
                }
                // `(false, null)` means the submission list could not be loaded. `(true, null)`
                // means it loaded but has no entry for this skill id, compared without regard to
                // case.
                if (Submissions == null)
                    return (false, null);
                return (true, Submissions.FirstOrDefault(x => string.Equals(x.SkillId, skillId, StringComparison.OrdinalIgnoreCase)));
            }

            public async Task<MarketSkillItem?> FindCatalogItemAsync(SkillOriginInfo info, LocalSkillInfo localSkill)
            {
                // The catalog is fetched once with paging arguments 0 and 2000. A failure is
                // logged and leaves `Catalog` null, so every later call returns null.
                if (!CatalogLoaded)
                {
                    CatalogLoaded = true;
                    try
                    {
                        Catalog = (await Api.SearchMarketPagedAsync(null, null, null, null, 0, 2000, null)).Items;
                    }
                    catch (Exception ex)
                    {
                        DebugLog("Market catalog fetch failed: " + ex.Message);
                    }
                }
                if (Catalog == null || Catalog.Count == 0)
                    return null;

                // Blank candidates are dropped. Names go through `NormalizeSkillName` on both
                // sides, while local slugs are only trimmed and lowercased and market slugs go
                // through `NormalizeSkillSlug`.
                var names = new[] { localSkill.Name, localSkill.Slug, info.DisplayName }
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => NormalizeSkillName(x))
                    .ToHashSet();
                var slugs = new[] { localSkill.Slug, info.SourceSlug }
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim().ToLowerInvariant())
                    .ToHashSet();

                // A name match wins over a slug match. The slug comparison runs only when no
                // catalog item matches any of the names.
                return Catalog.FirstOrDefault(m => names.Contains(NormalizeSkillName(m.Name)))
                    ?? Catalog.FirstOrDefault(m => slugs.Contains(NormalizeSkillSlug(m.SourceSlug)));
            }
        }

        /// <summary>Letters and digits only, lower case, so "Invoice Lookup" and "invoice-lookup" match; null gives "".</summary>
        static string NormalizeSkillName(string? name)
            => new string((name ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        /// <summary>Trimmed and lower case, the form the local slugs are compared in; null gives "".</summary>
        static string NormalizeSkillSlug(string? slug) => (slug ?? "").Trim().ToLowerInvariant();

        Task MarkStep(int index, string state, string detail)
        {
            // Returns the task from `MarkStepAsync` unchanged, so callers await the same
            // operation.
            return MarkStepAsync(index, state, detail);
        }
    }
}
