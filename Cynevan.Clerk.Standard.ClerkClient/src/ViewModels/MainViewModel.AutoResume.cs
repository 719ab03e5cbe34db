/*
 * Auto-resume keeps several per-session maps (attempt count, earliest next attempt, suppression
 * deadline) and an in-flight set, all guarded by _autoResumeGate. AutoResumeAfterInterruptAsync
 * checks local and server state first, then aborts the turn, rebuilds the event stream and sends
 * the resume prompt. Suggested questions go from a folder digest through the completion service
 * and ParseSuggestionJson into _sugCache, which is saved to disk and refreshed by a timer; results
 * reach the page only while their folder is still current. Frame analysis samples at most six
 * recorded frames and reports progress between 55 and 65 percent. The question queue is a linked
 * list per session that is persisted and pushed to the UI on every change, and DrainQuestionQueue
 * sends one entry at a time while holding the session's streaming flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using ClerkApp = System.Windows.Application;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private void HideLoginOverlay()
    {
        // The call is not awaited, and a null _window skips it; the script checks each member
        // before calling it, so a page without clerk.hideLoading does nothing.
        _window?.RunScriptAsync("window.clerk && window.clerk.hideLoading && window.clerk.hideLoading()");
    }

    /// <summary>
    /// Sets a deadline 60 seconds from now (UTC) during which IsResumeSuppressed reports true;
    /// calling it again pushes the deadline out.
    /// </summary>
    private void MarkResumeSuppression(string sid)
    {
        if (string.IsNullOrEmpty(sid)) return;
        lock (_autoResumeGate)
        {
            _resumeSuppressUntilUtc[sid] = DateTime.UtcNow.AddSeconds(60);
        }
    }

    /// <summary>
    /// Ends the suppression window at once; the auto-resume failure path uses it after stopping the
    /// turn locally.
    /// </summary>
    private void ClearResumeSuppression(string sid)
    {
        if (string.IsNullOrEmpty(sid)) return;
        lock (_autoResumeGate)
        {
            _resumeSuppressUntilUtc.Remove(sid);
        }
    }

    /// <summary>
    /// Expired entries are removed only here, when queried, or by ClearResumeSuppression.
    /// </summary>
    private bool IsResumeSuppressed(string sid)
    {
        if (string.IsNullOrEmpty(sid)) return false;
        lock (_autoResumeGate)
        {
            if (!_resumeSuppressUntilUtc.TryGetValue(sid, out var exp)) return false;
            // The comparison is strict, so at exactly the deadline the session still counts as
            // suppressed.
            if (DateTime.UtcNow > exp) { _resumeSuppressUntilUtc.Remove(sid); return false; }
            return true;
        }
    }

    /// <summary>
    /// Maps a 1-based attempt number onto AutoResumeBackoffSeconds and clamps to the last entry.
    /// Attempt 1 uses index 0; with a three-entry table, attempt 5 gives Math.Min(4, 2) = 2. Zero
    /// or negative attempts wait nothing.
    /// </summary>
    private static TimeSpan AutoResumeBackoff(int attempt)
    {
        if (attempt <= 0) return TimeSpan.Zero;
        var i = Math.Min(attempt - 1, AutoResumeBackoffSeconds.Length - 1);
        return TimeSpan.FromSeconds(AutoResumeBackoffSeconds[i]);
    }

    /// <summary>
    /// Forgets both the count and the next-allowed time, so the next stall starts again at attempt
    /// 1 with the first backoff value.
    /// </summary>
    private void ResetAutoResumeAttempts(string sid)
    {
        if (string.IsNullOrEmpty(sid)) return;
        lock (_autoResumeGate)
        {
            _autoResumeAttempts.Remove(sid);
            _autoResumeNextAtUtc.Remove(sid);
        }
    }

    /// <summary>
    /// Null means no attempt has been recorded, so AutoResumeAfterInterruptAsync may proceed at
    /// once.
    /// </summary>
    private DateTime? AutoResumeNextAt(string sid)
    {
        lock (_autoResumeGate)
        {
            return _autoResumeNextAtUtc.TryGetValue(sid, out var d) ? d : null;
        }
    }

    /// <summary>
    /// Increments the count and sets the earliest next attempt in one locked step. A first call
    /// stores 1 and next = now + AutoResumeBackoff(1). The returned number appears in the log and
    /// chat lines.
    /// </summary>
    private int NoteAutoResumeAttempt(string sid)
    {
        lock (_autoResumeGate)
        {
            var n = (_autoResumeAttempts.TryGetValue(sid, out var c) ? c : 0) + 1;
            _autoResumeAttempts[sid] = n;
            _autoResumeNextAtUtc[sid] = DateTime.UtcNow + AutoResumeBackoff(n);
            return n;
        }
    }

    // 自动续跑：校验会话服务端状态，未完成则中断并发“继续”开新一轮。
    /// <summary>
    /// Set when the user stops the shown session's turn (StopAsync) and cleared by the next send,
    /// so a stop is never undone by an automatic resume.
    /// </summary>
    private bool UserStopped { get; set; }

    /// <summary>Retry indicator of the shown session: attempts so far, their limit and the notice.</summary>
    public int AutoRetryCount { get; set; }
    public int AutoRetryMax { get; set; }
    public string AutoRetryMessage { get; set; } = "";

    /// <summary>True while the session has a posted prompt whose turn has not ended.</summary>
    private bool IsWithinActiveTurn(string sid) => StreamsFor(sid).PromptPostedAtUtc.HasValue;

    /// <summary>
    /// Ends a turn on the client's side when the server sent no idle: the stream state is reset,
    /// every surface showing the session closes its assistant bubble and the UI state is pushed.
    /// Runs on the UI thread.
    /// </summary>
    private void SendSessionDoneLocked(string sid)
    {
        StreamsFor(sid).Reset();
        var endMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var surface in RenderSurfacesFor(sid))
            surface.RunScriptAsync($"flushDelta();finishAssistant({endMs})");
        if (sid == _sessionId) IsProcessing = false;
        PushUiState();
    }

    private async Task AutoResumeAfterInterruptAsync(string sid, string reason)
    {
        if (string.IsNullOrEmpty(sid)) return;
        // _autoResuming makes the method single-flight per session: a second call while one is
        // running returns at once, and the finally block always removes the entry.
        lock (_autoResumeGate)
        {
            if (!_autoResuming.Add(sid)) return;
        }
        try
        {
            var nextAt = AutoResumeNextAt(sid);
            // A call that arrives before the time set by the previous NoteAutoResumeAttempt does
            // nothing and is not queued.
            if (nextAt.HasValue && DateTime.UtcNow < nextAt.Value) return;
            var ui = ClerkApp.Current?.Dispatcher;
            bool localByUser = false, localStreaming = false;
            // UserStopped and the stream state are read through a blocking Invoke on the UI thread
            // when an application dispatcher exists, and inline otherwise.
            if (ui != null)
                ui.Invoke(() => { localByUser = UserStopped; localStreaming = StreamsFor(sid).Streaming; });
            else { localByUser = UserStopped; localStreaming = StreamsFor(sid).Streaming; }
            // A user stop, or a stream that is already running, leaves nothing to resume.
            if (localByUser) return;
            if (localStreaming) return;
            var info = await GetSessionMetaAsync(sid);
            // If the metadata read fails the session is marked done and never retried; an aborted
            // turn counts as finished in IsTrulyUnfinishedAsync below.
            if (!info.exists) { MarkSessionDone(sid); return; }
            if (!await IsTrulyUnfinishedAsync(sid))
            {
                MarkSessionDone(sid);
                LogService.Warn($"[Watchdog] auto-resume {sid}: 服务端已收尾，不再续跑（{reason}）");
                return;
            }

            // 服务端确认未完成 → 先中断再重建 SSE，然后发“继续”续跑。
            var attempt = NoteAutoResumeAttempt(sid);
            // The attempt is counted before the abort, so the backoff applies even if a later step
            // throws.
            MarkResumeSuppression(sid);
            // Abort failures are ignored and the response is disposed at once; the 1.5-second
            // pause comes before the stream is reconnected.
            try { (await _http.PostAsync($"/session/{Uri.EscapeDataString(sid)}/abort", null)).Dispose(); } catch { }
            try { await Task.Delay(1500); } catch { }
            // The session's own directory is preferred and the workspace is the fallback. It is
            // stored back with SetSessionDir before the stream for that directory is ensured.
            var dir = SessionDirOf(sid);
            if (string.IsNullOrEmpty(dir)) dir = _workspacePath;
            SetSessionDir(sid, dir);
            await EnsureSseForAsync(dir);
            if (ui != null)
                ui.Invoke(() =>
                {
                    // Same UI-thread marshalling as the earlier reads.
                    StreamsFor(sid).EnterWaitIfCurrent();
                });
            else StreamsFor(sid).EnterWaitIfCurrent();
            // The session is marked running with the same "build" agent and resume text that
            // SendPromptAsync then sends.
            MarkSessionRunning(sid, "build", ResumePromptText);
            await _server.SendPromptAsync(sid, new object[] { new { type="text", text=ResumePromptText } }, "build");
            if (ui != null)
                ui.Invoke(() =>
                {
                    // Retry indicators are cleared only when the resumed session is the one on
                    // screen.
                    if (string.Equals(sid, _sessionId, StringComparison.Ordinal))
                    {
                        AutoRetryCount = 0;
                        AutoRetryMax = 0;
                        AutoRetryMessage = "";
                    }
                });
            else if (string.Equals(sid, _sessionId, StringComparison.Ordinal))
            {
                AutoRetryCount = 0;
                AutoRetryMax = 0;
                AutoRetryMessage = "";
            }
            LogService.Warn($"[Watchdog] auto-resume {sid}: {reason} → 第 {attempt} 次续跑");
            // AppendSystemLineAsync shows the line only if sid is still the visible session.
            await AppendSystemLineAsync(sid, $"本轮{reason}没有任何事件，已自动中断并重新继续（第 {attempt} 次）。");
        }
        catch (Exception ex)
        {
            // Any failure in the abort, stream setup or send ends here, after the attempt was
            // already counted.
            LogService.Warn("[Watchdog] auto-resume failed " + sid + ": " + ex.Message);
            var ui2 = ClerkApp.Current?.Dispatcher;
            Action stopLocal = () =>
            {
                // The turn is stopped locally only if no stream came back and the session is still
                // inside an active turn. Clearing suppression lets a later stall report try again
                // once the backoff time has passed.
                if (!StreamsFor(sid).Streaming && IsWithinActiveTurn(sid))
                {
                    MarkSessionStopped(sid);
                    ClearResumeSuppression(sid);
                    SendSessionDoneLocked(sid);
                }
            };
            if (ui2 != null)
                ui2.Invoke(stopLocal);
            else stopLocal();
            await AppendSystemLineAsync(sid, "自动续跑没能发出去（本地服务暂不可用），稍后会自动重试。");
        }
        finally { lock (_autoResumeGate) { _autoResuming.Remove(sid); } }
    }

    /// <summary>
    /// Writes a system message into the page only for the visible session; JsStr embeds the text as
    /// a script string, and script errors are swallowed.
    /// </summary>
    private async Task AppendSystemLineAsync(string sessionId, string text)
    {
        if (sessionId != _sessionId || _window is null) return;
        try { await _window.RunScriptAsync("addMsg('system'," + JsStr(text) + ")"); } catch { }
    }

    /// <summary>
    /// Reads ConfigService.WorkerEnabled on each call, so calling it after a settings change brings
    /// the worker in line with that setting.
    /// </summary>
    public void ApplyWorkerEnabled()
    {
        if (!ConfigService.WorkerEnabled)
        {
            StopWorker();
            DebugLog("Worker disabled by settings (WorkerEnabled=false)");
            return;
        }

        StartWorker();
        DebugLog("Worker enabled by settings");
    }

    // 屏幕分析用的多模态 LLM：取当前选中模型所在渠道。
    private ILlmCompletion? BuildVisionLlm()
    {
        // Uses the selected model's provider, otherwise the first enabled model's. With neither it
        // returns null, and AnalyzeFramesAsync then returns null.
        var pid = _selectedModel?.ProviderId;
        if (string.IsNullOrEmpty(pid))
            pid = Models.FirstOrDefault(x => !x.Disabled)?.ProviderId ?? "";
        if (string.IsNullOrEmpty(pid)) return null;
        // Only the provider varies; the model name passed here is fixed.
        return new LlmCompletionService(pid, "deepseek-flash");
    }

    // 取缓存的建议问题（按工作目录）；无则返回空。
    private List<string> GetCachedSuggestions(string? workspace)
    {
        // Returns a copy, so callers cannot change the cached list. A missing folder or cache
        // entry gives an empty list.
        if (string.IsNullOrEmpty(workspace)) return new();
        lock (_sugLock)
        {
            if (_sugCache.TryGetValue(workspace, out var e)) return new List<string>(e.Items);
            return new();
        }
    }

    // 加载持久化的建议问题缓存。
    private void LoadSuggestionsCache()
    {
        // Merges the file into _sugCache entry by entry, skipping empty keys and null values. Any
        // read or parse error is logged and leaves the in-memory cache as it was.
        try
        {
            var f = SuggestionsCacheFile;
            if (!File.Exists(f)) return;
            var dict = JsonSerializer.Deserialize<Dictionary<string, SuggestionCacheEntry>>(File.ReadAllText(f));
            if (dict == null) return;
            lock (_sugLock)
                foreach (var kv in dict)
                    if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null)
                        _sugCache[kv.Key] = kv.Value;
        }
        catch (Exception ex) { DebugLog("load suggestions cache failed: " + ex.Message); }
    }

    private void SaveSuggestionsCache()
    {
        try
        {
            Dictionary<string, SuggestionCacheEntry> snapshot;
            // The snapshot is taken under the lock, so serializing and writing the file happen
            // outside it; the copy compares keys case-insensitively.
            lock (_sugLock) snapshot = new Dictionary<string, SuggestionCacheEntry>(_sugCache, StringComparer.OrdinalIgnoreCase);
            var f = SuggestionsCacheFile;
            // Creates the parent folder on the first save.
            var dir = Path.GetDirectoryName(f); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(f, JsonSerializer.Serialize(snapshot));
        }
        catch (Exception ex) { DebugLog("save suggestions cache failed: " + ex.Message); }
    }

    private void StartSuggestionsTimer()
    {
        try
        {
            // Fires every SugTtl on a thread-pool thread and forces a refresh each time; the
            // returned task is discarded, so errors surface only through the method's own logging.
            _sugTimer = new System.Timers.Timer(SugTtl.TotalMilliseconds) { AutoReset = true };
            _sugTimer.Elapsed += (_, __) => { try { _ = EnsureWorkspaceSuggestionsAsync(force: true); } catch { } };
            _sugTimer.Start();
        }
        catch (Exception ex) { DebugLog("start suggestions timer failed: " + ex.Message); }
    }

    // 工作目录没变且缓存未过期就只重推缓存，否则刷新。
    // force=true（定时器）：到期就刷新，但失败/为空时保留旧缓存，绝不清空界面。
    public async Task EnsureWorkspaceSuggestionsAsync(bool force = false)
    {
        try
        {
            // The folder is read once, so a folder change during generation cannot mix two
            // folders; PushSuggestions later drops results for a folder that is no longer current.
            var ws = _workspacePath;
            // If the model is not ready or the folder is missing, an empty list is pushed and the
            // suggestions on screen are cleared.
            if (!IsReady || string.IsNullOrEmpty(ws) || !Directory.Exists(ws))
            {
                PushSuggestions(ws, new List<string>());
                return;
            }

            SuggestionCacheEntry? cached;
            lock (_sugLock) _sugCache.TryGetValue(ws, out cached);
            // 未强制刷新且缓存未到期：直接推缓存。
            if (!force && cached != null && cached.Items.Count > 0 && DateTime.UtcNow - cached.GeneratedAtUtc < SugTtl)
            { PushSuggestions(ws, cached.Items); return; }

            // Only one generation runs per folder. A concurrent call returns without pushing
            // anything and leaves the push to the call already running.
            lock (_sugLock)
            {
                if (_sugGenerating.Contains(ws)) return;
                _sugGenerating.Add(ws);
            }
            try
            {
                var llm = BuildLlm();
                // The digest is built only when a completion service exists. If there is no
                // service or the digest is blank, the cached items are shown instead.
                var digest = llm == null ? "" : BuildWorkspaceDigest(ws);
                if (llm == null || string.IsNullOrWhiteSpace(digest))
                {
                    // 缓存有就推缓存，没有就推空。
                    PushSuggestions(ws, GetCachedSuggestions(ws));
                    return;
                }

                var user = "当前工作目录内容摘要：\n" + digest;
                var raw = await llm.CompleteAsync(
                    "你是 Clerk 智能助理的引导文案助手。根据用户当前工作目录的内容，推断用户接下来最可能提出的 3-4 个问题，用简体中文，每个问题不超过 30 个字，具体、可执行、贴合目录内容（不要泛泛而谈）。只输出一个 JSON 字符串数组，例如 [\"问题1\",\"问题2\"]，不要输出任何解释或多余文字。",
                    user);
                // At most four strings come back; zero means the output was unusable, and the old
                // cache is kept.
                var items = ParseSuggestionJson(raw);
                if (items.Count == 0)
                {
                    PushSuggestions(ws, GetCachedSuggestions(ws));
                    return;
                }

                // Only a non-empty result replaces the entry. Its timestamp starts a new SugTtl
                // window for unforced calls.
                lock (_sugLock) _sugCache[ws] = new SuggestionCacheEntry { Items = items, GeneratedAtUtc = DateTime.UtcNow };
                SaveSuggestionsCache();
                PushSuggestions(ws, items);
            }
            catch (Exception ex)
            {
                // 生成失败：保留已有缓存（不清空），让界面继续显示上一次的问题。
                DebugLog("generate suggestions failed: " + ex.Message);
                PushSuggestions(ws, GetCachedSuggestions(ws));
            }
            finally
            {
                // Always released, so a failed run cannot block later ones.
                lock (_sugLock) _sugGenerating.Remove(ws);
            }
        }
        catch (Exception ex)
        {
            DebugLog("EnsureWorkspaceSuggestionsAsync failed: " + ex.Message);
        }
    }

    /// <summary>
    /// After a reply, asks the light model for follow-up questions to the exchange and shows them
    /// as the suggestions of every surface showing the session. sig (the reply's length) only
    /// marks the request in the log. Does nothing when the setting is off or no model is set up.
    /// </summary>
    public async Task GenerateFollowupsAsync(string sessionId, string question, string answer, string sig)
    {
        if (!ConfigService.ShowReplyFollowups || string.IsNullOrWhiteSpace(answer)) return;
        var llm = BuildLightLlm() ?? BuildLlm();
        if (llm == null) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var raw = await llm.CompleteAsync(
                "你是 Clerk 智能助理的追问推荐助手。根据用户的问题和 AI 的回答，推断用户接下来最可能追问的 3 个问题，用简体中文，每个不超过 30 个字，具体、紧扣回答内容。只输出一个 JSON 字符串数组，例如 [\"问题1\",\"问题2\"]，不要输出任何解释或多余文字。",
                "用户问题：" + (question ?? "") + "\n\nAI 回答：" + answer, 300, cts.Token);
            var items = ParseSuggestionJson(raw);
            if (items.Count == 0) return;
            var json = JsonSerializer.Serialize(items);
            _ = ClerkApp.Current?.Dispatcher.InvokeAsync(() =>
            {
                foreach (var surface in RenderSurfacesFor(sessionId))
                    surface.RunScriptAsync("window.clerk && window.clerk.setSuggestions && window.clerk.setSuggestions(" + json + ")");
            });
        }
        catch (Exception ex)
        {
            DebugLog($"[Followups] {sessionId} sig={sig}: {ex.Message}");
        }
    }

    // 把目录级建议问题推到 UI（仅当该 ws 仍是当前目录）。
    private void PushSuggestions(string? workspace, List<string> items)
    {
        try
        {
            // Folders are compared case-insensitively. A result for a folder that is no longer
            // current is dropped, and a null folder matches only a null current path.
            if (!string.Equals(workspace, _workspacePath, StringComparison.OrdinalIgnoreCase)) return;
            var json = JsonSerializer.Serialize(items ?? new List<string>());
            // Queued on the dispatcher without waiting; with no application, nothing is sent.
            _ = ClerkApp.Current?.Dispatcher.InvokeAsync(() =>
            {
                try { _window?.RunScriptAsync("window.clerk && window.clerk.setSuggestions && window.clerk.setSuggestions(" + json + ")"); } catch { }
            });
        }
        catch { }
    }

    // 工作目录内容摘要：目录条目 + 若干构建/说明文件的头部，让 AI 了解这个目录。
    private static string BuildWorkspaceDigest(string dir)
    {
        // Holds the folder path, up to 40 subfolder names and 60 file names, then the heads of
        // known readme and build files plus any .sln or .csproj files, in the order
        // Directory.GetFiles returns them.
        var sb = new System.Text.StringBuilder();
        try
        {
            sb.AppendLine("目录：" + dir);
            var dirs = Directory.GetDirectories(dir).Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)).Take(40).ToList();
            var files = Directory.GetFiles(dir).Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)).Take(60).ToList();
            if (dirs.Count > 0) sb.AppendLine("子目录：" + string.Join("、", dirs));
            if (files.Count > 0) sb.AppendLine("文件：" + string.Join("、", files));

            var prefer = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "README.md", "README.txt", "README", "package.json", "requirements.txt", "pyproject.toml",
                "go.mod", "Cargo.toml", "pom.xml", "build.gradle", "composer.json"
            };
            // A character budget shared by all excerpts. A README.md cut to 1500 characters plus
            // "…" makes a 1515-character chunk with its header, so after two such chunks 970
            // remain; the third is cut to 970 and the loop stops.
            var budget = 4000;
            foreach (var f in Directory.GetFiles(dir))
            {
                if (budget <= 0) break;
                var fn = Path.GetFileName(f);
                if (!(prefer.Contains(fn) || fn.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) || fn.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))) continue;
                try
                {
                    var fi = new FileInfo(f);
                    // Files over 200,000 bytes are skipped without being read; a read error skips
                    // only that file.
                    if (fi.Length > 200_000) continue;
                    var text = File.ReadAllText(f);
                    if (text.Length > 1500) text = text.Substring(0, 1500) + "…";
                    var chunk = "\n[" + fn + "]\n" + text + "\n";
                    if (chunk.Length > budget) chunk = chunk.Substring(0, budget);
                    sb.Append(chunk);
                    budget -= chunk.Length;
                }
                catch { }
            }
        }
        catch (Exception ex) { DebugLog("build workspace digest failed: " + ex.Message); }
        return sb.ToString();
    }

    // 从模型输出解析出字符串数组（兼容 ``` 代码块、前后额外文字）。最多 4 条，每条 ≤40 字。
    private static List<string> ParseSuggestionJson(string? raw)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(raw)) return list;
        // Drops the opening fence line and everything from the last fence on. Example:
        // "```json\n[\"a\"]\n```" becomes "[\"a\"]".
        var t = raw.Trim();
        if (t.StartsWith("```"))
        {
            var nl = t.IndexOf('\n'); if (nl >= 0) t = t.Substring(nl + 1);
            var end = t.LastIndexOf("```", StringComparison.Ordinal);
            if (end >= 0) t = t.Substring(0, end);
            t = t.Trim();
        }
        var l = t.IndexOf('['); var r = t.LastIndexOf(']');
        // Narrows to the outermost brackets so any text around the array is dropped; with no
        // bracket pair, the whole string is tried, and a parse error is logged and yields an empty
        // list.
        if (l >= 0 && r > l) t = t.Substring(l, r - l + 1);
        try
        {
            var arr = JsonSerializer.Deserialize<List<string>>(t);
            if (arr != null)
            {
                foreach (var s in arr)
                {
                    // Line breaks become spaces and stray quotes are trimmed. Items are cut to 40
                    // characters, empty ones are skipped, and collection stops at four.
                    var v = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim().Trim('"');
                    if (v.Length > 40) v = v.Substring(0, 40);
                    if (v.Length == 0) continue;
                    list.Add(v);
                    if (list.Count >= 4) break;
                }
            }
        }
        catch (Exception ex) { DebugLog("parse suggestions failed: " + ex.Message); }
        return list;
    }

    // 抽样关键帧，用 Vision 模型给每帧一句描述。
    private async Task<string?> AnalyzeFramesAsync(ILlmCompletion? llm, Action<string>? onNote, CancellationToken ct)
    {
        // Returns null when there is no vision service or no frames; otherwise one line per
        // described frame.
        if (llm is null) return null;
        var frames = _recorder.GetFrameFiles();
        if (frames.Count == 0) return null;

        // Caps the vision calls at six per analysis.
        var sampled = SampleFrames(frames, 6);
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < sampled.Count; i++)
        {
            if (ct.IsCancellationRequested) break;
            var path = sampled[i];
            try
            {
                // Progress runs from 55 toward 65 percent. With six frames, i = 3 gives 55 +
                // (int)(0.5 * 10) = 60, and the last frame reports 63.
                SetAnalyzeProgress(55 + (int)((double)i / sampled.Count * 10), $"视觉分析第 {i + 1}/{sampled.Count} 帧…");
                // The whole frame is read into memory and sent as base64 PNG. Frame numbers in the
                // lines are positions in the sample, not in the recording.
                var b64 = Convert.ToBase64String(File.ReadAllBytes(path));
                var text = await llm.CompleteVisionAsync(
                    "你是屏幕操作分析助手。用一句话简洁描述这张截图上用户正在进行的操作（应用、页面、动作），不要推测具体的编号、金额、人名等实例值。",
                    "描述这张截图", b64, "image/png", ct);
                if (!string.IsNullOrEmpty(text))
                {
                    var line = $"- 第{i + 1}帧: {text.Trim()}";
                    sb.AppendLine(line);
                    onNote?.Invoke(line + "\n");
                }
            }
            catch
            {
                // 单帧失败不影响整体
            }
        }
        // Null when every frame failed or returned nothing, the same as when there are no frames.
        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// Picks evenly spaced indices (int)(i / maxCount * count). For 20 frames and 6 picks this
    /// gives 0, 3, 6, 10, 13, 16, so the first frame is always included. At or under the limit, the
    /// same list instance is returned.
    /// </summary>
    private static List<string> SampleFrames(List<string> frames, int maxCount)
    {
        if (frames.Count <= maxCount) return frames;
        var sampled = new List<string>();
        for (var i = 0; i < maxCount; i++)
        {
            var idx = (int)((double)i / maxCount * frames.Count);
            sampled.Add(frames[idx]);
        }
        return sampled;
    }

    private void MinimizeMainWindow()
    {
        if (_window is null) return;
        // Invoke blocks until the UI thread has applied the change.
        _window.Dispatcher.Invoke(() =>
        {
            _window.WindowState = WindowState.Minimized;
            return WindowState.Minimized;
        });
    }

    private void RestoreMainWindow()
    {
        if (_window is null) return;
        _window.Dispatcher.Invoke(() =>
        {
            _window.WindowState = WindowState.Normal;
            _window.Activate();
            // Force foreground (works around focus-steal prevention).
            _window.Topmost = true;
            _window.Topmost = false;
        });
    }

    private void ShowRecordBar()
    {
        // The bar is created once and reused, so its handlers are subscribed only at creation and
        // repeated shows add no duplicates.
        if (_recordBar is null)
        {
            _recordBar = new RecordingBarWindow();
            // StopRecordAsync is started without being awaited.
            _recordBar.StopRequested += () => _ = StopRecordAsync();
            _recordBar.CancelRequested += CancelRecord;
        }
        _recordBar.Dispatcher.Invoke(() => _recordBar.Begin());
    }

    private void HideRecordBar()
    {
        // Nothing to hide if the bar was never shown.
        if (_recordBar is null) return;
        _recordBar.Dispatcher.Invoke(() => _recordBar.End());
    }

    private void ShowAnalyzing()
    {
        _window?.RunScriptAsync("window.clerk && window.clerk.showAnalyzing && window.clerk.showAnalyzing()");
    }

    private void SetAnalyzeProgress(int percent, string text)
    {
        _window?.RunScriptAsync($"window.clerk && window.clerk.setAnalyzeProgress && window.clerk.setAnalyzeProgress({percent},{JsStr(text)})");
    }

    private void ShowAnalysisResult(Analysis analysis, bool fallback)
    {
        // Name is used when it is not blank, otherwise Title; the same title goes to the renderer
        // and to the page.
        var title = string.IsNullOrWhiteSpace(analysis.Name) ? analysis.Title : analysis.Name;
        var md = SkillMdRenderer.Render(title, analysis, _recorder.Bundle);
        _window?.RunScriptAsync("window.clerk && window.clerk.showAnalysisResult && window.clerk.showAnalysisResult(" + JsStr(title) + "," + JsStr(md) + "," + (fallback ? "true" : "false") + ")");
    }

    // ==================== 消息队列 ====================
    private bool HasQueuedOrPending(string? sid) =>
        !string.IsNullOrEmpty(sid) && ((_questionQueues.TryGetValue(sid, out var q) && q.Count > 0)
            || _drainingSessions.Contains(sid));

    // 入队一条待发的用户消息（文字+可选隐藏指令），不发网络、不写历史。
    // 入队后立即落盘并推 UI。
    public void EnqueueQuestion(string text, string? directive, string? sessionId = null)
    {
        // Blank text is ignored. The current session is the default, and with no session the
        // message is dropped.
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return;
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        if (string.IsNullOrEmpty(sid))
            return;
        if (!_questionQueues.TryGetValue(sid, out var q))
        {
            q = new LinkedList<QueuedQuestion>();
            _questionQueues[sid] = q;
        }
        // Each entry gets a new 32-hex-digit id, which remove and update use. The agent mode is
        // fixed at enqueue time: the live _agentMode for the visible session, or the stored
        // per-session setting otherwise.
        q.AddLast(new QueuedQuestion(Guid.NewGuid().ToString("N"), t, directive,
            string.Equals(sid, _sessionId, StringComparison.Ordinal) ? _agentMode : ConfigService.GetAgentMode(sid)));
        // Saved before the UI push; this method never starts a drain.
        PersistQuestionQueue(sid);
        PushUiState();
    }

    // 打断现有+立即发送：把这条文字插到队首并中断该会话。
    // 会话空闲时退化为直接发送。
    public void InterruptWithQuestion(string text, string? directive, string? sessionId = null)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return;
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        // The visible session is busy when IsProcessing is set, other sessions when their stream
        // flag is set. An idle session sends the text straight through SendTextAsync without
        // queueing.
        if (!(string.Equals(sid, _sessionId, StringComparison.Ordinal) ? IsProcessing : StreamsFor(sid).Streaming))
        {
            _ = SendTextAsync(t, directive, sid);
            return;
        }
        var abortSid = sid;
        if (string.IsNullOrEmpty(abortSid))
            return;
        if (!_questionQueues.TryGetValue(abortSid, out var q))
        {
            q = new LinkedList<QueuedQuestion>();
            _questionQueues[abortSid] = q;
        }
        // Put at the head so the next drain sends it ahead of older queued messages.
        q.AddFirst(new QueuedQuestion(Guid.NewGuid().ToString("N"), t, directive,
            string.Equals(abortSid, _sessionId, StringComparison.Ordinal) ? _agentMode : ConfigService.GetAgentMode(abortSid)));
        PersistQuestionQueue(abortSid);
        PushUiState();
        // Suppression is set before the stop, and RemoveQueuedQuestion clears it when the queue
        // empties; StopSessionAsync is not awaited.
        MarkInterruptSuppression(abortSid);
        StopSessionAsync(abortSid);
    }

    // 用户删掉排队中的某一条。
    public void RemoveQueuedQuestion(string id, string? sessionId = null)
    {
        if (string.IsNullOrEmpty(id))
            return;
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        if (!string.IsNullOrEmpty(sid) && _questionQueues.TryGetValue(sid, out var q))
        {
            // Removes only the first entry with that id. An unknown id leaves the queue as it was,
            // but the queue is still saved and pushed.
            for (var n = q.First; n != null; n = n.Next)
                if (n.Value.Id == id) { q.Remove(n); break; }
            if (q.Count == 0)
            {
                _questionQueues.Remove(sid);
                // 队列清空 → 解除中断压制。
                ClearInterruptSuppression(sid);
                // DrainQuestionQueue 发送时会把 Streaming 置为 true 并记入 _queueHeldStreaming；
                // 不清掉，前端会一直显示忙。
                if (_queueHeldStreaming.Remove(sid) && !_drainingSessions.Contains(sid))
                    StreamsFor(sid).Streaming = false;
            }
            // Saved even after the queue was removed, so the empty state is persisted too.
            PersistQuestionQueue(sid);
        }
        PushUiState();
    }

    // 编辑一条尚未发出的排队消息，编辑后落盘。
    public void UpdateQueuedQuestion(string id, string text, string? sessionId = null)
    {
        if (string.IsNullOrEmpty(id))
            return;
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return;
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        if (!string.IsNullOrEmpty(sid) && _questionQueues.TryGetValue(sid, out var q))
        {
            // The matching entry is replaced by a new QueuedQuestion that keeps its id, directive,
            // agent and drain attempts, so only the text and nothing of its position changes.
            for (var n = q.First; n != null; n = n.Next)
                if (n.Value.Id == id) { n.Value = new QueuedQuestion(n.Value.Id, t, n.Value.Directive, n.Value.Agent, n.Value.DrainAttempts); break; }
            PersistQuestionQueue(sid);
        }
        PushUiState();
    }

    // 防抖：同一会话重复调用会取消上一次的延迟排空。
    private void ScheduleQueueDrain(string sid, int delayMs = 500)
    {
        if (string.IsNullOrEmpty(sid)) return;
        // Cancelling the previous source makes its pending delay throw, and that task returns
        // without draining. Calls at 0 and 300 ms with the default delay give one drain at about
        // 800 ms.
        if (_queueDrainDebounce.TryGetValue(sid, out var prev)) prev.Cancel();
        var cts = new CancellationTokenSource();
        _queueDrainDebounce[sid] = cts;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delayMs, cts.Token); } catch { return; }
            // DrainQuestionQueue itself always runs on the UI thread.
            await ClerkApp.Current.Dispatcher.InvokeAsync(() => DrainQuestionQueue(sid));
        });
    }

    public void DrainQuestionQueue(string? sid)
    {
        if (string.IsNullOrEmpty(sid))
            return;
        // At most one drain per session at a time; an empty queue is a no-op.
        if (_drainingSessions.Contains(sid)) return;
        // 会话正在跑且不是队列自己占住的 → 等本轮结束再排空。
        if (StreamsFor(sid).Streaming && !_queueHeldStreaming.Contains(sid)) return;
        if (!_questionQueues.TryGetValue(sid, out var q) || q.Count == 0) return;   // 队列为空，直接返回
        // Only the head is sent; the remaining entries wait for a later drain call.
        var next = q.First.Value;
        q.RemoveFirst();
        if (q.Count == 0)
            _questionQueues.Remove(sid);
        PersistQuestionQueue(sid);
        // Recording the flag in _queueHeldStreaming lets the next drain for this session pass the
        // streaming check above. RemoveQueuedQuestion uses the same set to clear the busy flag.
        StreamsFor(sid).Streaming = true;
        _queueHeldStreaming.Add(sid);
        PushUiState();
        // Marked as draining before RunDrainAsync starts, which is not awaited.
        _drainingSessions.Add(sid);
        DebugLog($"DrainQuestionQueue send sid={sid} bg={sid != _sessionId} textLen={next.Text.Length} remaining={(_questionQueues.TryGetValue(sid, out var rq) ? rq.Count : 0)}");
        RunDrainAsync(sid, next);
    }
}
