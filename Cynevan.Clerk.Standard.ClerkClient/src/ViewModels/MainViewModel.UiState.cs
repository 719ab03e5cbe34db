/*
 * Builds the state snapshot that the embedded web page renders and pushes it as JSON to the main
 * window and every popout surface. It also assembles a plain-text diagnostics report and exposes
 * skill operations: listing, inspecting and deleting local skills, and listing, publishing,
 * searching and downloading marketplace skills. PushUiStateCore reads many fields held elsewhere
 * in the partial class (session streams, unread sets, workspace history, IM conversations) and
 * derives per-workspace status flags and unread badge counts before serializing. Skill methods
 * guard on managed, policy-enforced and local-only flags in SkillLocalStore and SkillSyncStore,
 * report failures as (ok, msg) tuples or empty results rather than throwing, and create a new
 * SkillApiService per call.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, System.IDisposable
    {
        private void PushUiStateCore()
        {
            // Nothing is sent until the window exists and its WebView reports ready; the whole
            // snapshot is rebuilt on each call, so a later call carries everything that was
            // skipped.
            if (_window == null || !_window.WebViewReady) return;
            try
            {
                // 按所属工作区聚合流式/待办/未读（与侧栏分组一致：跟随对话所属工作区）。
                var wsMap = SnapshotSessionWorkspace();
                // Local helper that computes one workspace's flags: streaming if any of its
                // sessions is streaming, ask if any has a pending ask, unread if any of its
                // sessions is in the unread set. A pending ask stops the stream scan and skips the
                // unread check, so unread stays false whenever ask is true.
                object StatusOf(string dir)
                {
                    // The session-to-workspace snapshot is compared against the normalized
                    // directory, case-insensitively, so the input directory must be normalized the
                    // same way.
                    string d = NormDir(dir);
                    bool streaming = false, unread = false, ask = false;
                    foreach (var kv in _sessionStreams)
                    {
                        if (wsMap.TryGetValue(kv.Key, out string w) && string.Equals(w, d, StringComparison.OrdinalIgnoreCase))
                        {
                            if (kv.Value.Streaming) streaming = true;
                            if (kv.Value.PendingAsks.Count > 0) { ask = true; break; }
                        }
                    }
                    if (!ask) foreach (var s in _unreadSessions)
                        if (wsMap.TryGetValue(s, out string w) && string.Equals(w, d, StringComparison.OrdinalIgnoreCase)) { unread = true; break; }
                    return new { streaming, unread, ask };
                }
                // Keys are the raw history entries but lookups ignore case, so a virtual directory
                // that matches a history entry differing only in case overwrites that entry's
                // status.
                var ws = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Same aggregation as StatusOf, applied to every workspace in history so the
                // sidebar can colour each group.
                foreach (var workspace in _workspaceHistory)
                {
                    string d = NormDir(workspace);
                    bool streaming = false, unread = false, ask = false;
                    foreach (var kv in _sessionStreams)
                    {
                        if (wsMap.TryGetValue(kv.Key, out string w) && string.Equals(w, d, StringComparison.OrdinalIgnoreCase))
                        {
                            if (kv.Value.Streaming) streaming = true;
                            if (kv.Value.PendingAsks.Count > 0) { ask = true; break; }
                        }
                    }
                    if (!ask) foreach (var s in _unreadSessions)
                        if (wsMap.TryGetValue(s, out string w) && string.Equals(w, d, StringComparison.OrdinalIgnoreCase)) { unread = true; break; }
                    ws[workspace] = new { streaming, unread, ask };
                }
                // 虚拟工作区（工作台/消息）：位于侧栏固定区，须单独汇总否则配色恒为 0。
                string conciergeDir = Services.ConciergeService.ConciergeDir;
                // The virtual workspaces are added after the history loop, so their computed
                // status always wins over any history entry with the same key.
                ws[conciergeDir] = StatusOf(conciergeDir);
                string md = Services.ConfigService.MessagesDir;
                ws[md] = StatusOf(md);
                // 侧栏「消息会话」未读徽章：私聊（ConversationId）+ 企微（SessionId）。
                var imSids = new HashSet<string>(Services.ConfigService.MessageSessionIds,
                    StringComparer.Ordinal);
                // Normalized once so the loop below can find every session whose snapshot
                // workspace is the messages directory.
                string mdNorm = NormDir(md);
                foreach (var kv in wsMap)
                {
                    if (string.Equals(kv.Value, mdNorm, StringComparison.OrdinalIgnoreCase))
                        imSids.Add(kv.Key);
                }
                // The HashSet removes duplicates, so a session that is both a configured message
                // session and mapped to the messages directory is counted once. For example, one
                // such session with 3 unread plus one IM conversation with Unread 2 gives imUnread
                // 5.
                int imUnread = imSids.Sum(Services.ConfigService.GetUnreadCount)
                    + _imConversations.Sum(c => c.Unread);
                // 侧栏「工作台消息」未读徽章：西院任务主会话沉淀的话题（按西院工作区汇总）。
                int tbUnread = 0;
                // CanUseWecom is compared with true, so a null value is treated as not enabled and
                // tbUnread stays 0.
                if (Services.ConfigService.CanUseWecom == true && _wecomHost)
                {
                    string conciergeDirNorm = NormDir(conciergeDir);
                    var tbSids = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var kv in wsMap)
                    {
                        if (string.Equals(kv.Value, conciergeDirNorm, StringComparison.OrdinalIgnoreCase))
                            tbSids.Add(kv.Key);
                    }
                    // Topic session ids from the concierge are merged into the same set, so a
                    // topic that is also mapped to the concierge directory is counted only once.
                    if (_concierge != null)
                        foreach (var s in _concierge.ConciergeTopicSessionIds) tbSids.Add(s);
                    tbUnread = tbSids.Sum(Services.ConfigService.GetUnreadCount);
                }
                // Serialized with default options, so the page receives the anonymous property
                // names exactly as written. Each session's active flag is true only when it is the
                // current session and no IM conversation is active, and message timestamps that
                // are not UTC are relabelled as UTC with SpecifyKind rather than converted. The
                // messageFilter value "wecom" falls back to "instant" when wecom use is
                // unavailable; for example, with _wecomHost false and filter "wecom" the page
                // receives "instant", while any other filter passes through unchanged.
                string stateJson = JsonSerializer.Serialize(new
                {
                    profile = ProfileDisplay,
                    workspace = _workspacePath,
                    workspaces = _workspaceHistory.ToList(),
                    gitRepos = _gitRepos.Select(r => new { name = r.Name, path = r.Path, branch = r.Branch, remote = r.Remote, isRoot = r.IsRoot }).ToList(),
                    wsStatus = ws,
                    sessionsHasMore = _sessionsHasMore,
                    sessionsLoading = _isSessionsLoading,
                    models = Models.Select(m => new { id = m.Id, name = m.DisplayName, supportsImage = m.SupportsImage, contextWindow = m.ContextWindow, disabled = m.Disabled, kindLabel = m.KindLabel }).ToList(),
                    sessions = Sessions.Select(s => new { id = s.Id, title = s.Title, time = s.DisplayTime, active = s.Id == _sessionId && string.IsNullOrEmpty(_imActiveConversationId), streaming = StreamsFor(s.Id).Streaming, needsAnswer = StreamsFor(s.Id).PendingAsks.Any(a => a.Kind == "question"), needsPermission = StreamsFor(s.Id).PendingAsks.Any(a => a.Kind == "permission"), unread = _unreadSessions.Contains(s.Id), unreadCount = Services.ConfigService.GetUnreadCount(s.Id), preview = s.Preview, previewTime = s.PreviewTime, updatedAt = s.EndTime, parentId = s.ParentId, isTask = s.IsTask, isConcierge = s.IsConcierge, messageKind = s.MessageKind, pinned = s.IsPinned, archived = s.IsArchived, popped = _popouts.ContainsKey(s.Id) }).ToList(),
                    processing = _isProcessing,
                    pendingQuestions = PendingQuestionsFor(_sessionId),
                    selectedModel = _selectedModel?.Id ?? "",
                    agentMode = _agentMode,
                    canUseTask = Services.ConfigService.CanUseTask == true,
                    canUseWecom = Services.ConfigService.CanUseWecom == true,
                    wecomUsable = Services.ConfigService.CanUseWecom == true && _wecomHost,
                    wecomBound = _wecomBound,
                    wecomHost = _wecomHost,
                    wecomMachine = _wecomMachineName,
                    isMessage = _messageSpace,
                    // 非企微工位时，企微筛选落回即时。
                    messageFilter = (Services.ConfigService.CanUseWecom == true && _wecomHost) || _messageFilter != "wecom"
                        ? _messageFilter : "instant",
                    workDir = WorkDir,
                    messagesDir = Services.ConfigService.MessagesDir,
                    msgUnread = new { instant = imUnread, wecom = tbUnread },
                    imConversations = _imConversations.Select(c => new
                    {
                        id = c.Id,
                        peerId = c.Peer.Id,
                        peerName = string.IsNullOrEmpty(c.Peer.DisplayName) ? c.Peer.UserName : c.Peer.DisplayName,
                        online = c.Peer.Online,
                        preview = c.LastPreview,
                        kind = c.LastMessageKind,
                        updatedAt = c.LastAtMs,
                        previewTime = FormatPreviewTime(c.LastAtMs),
                        unread = c.Unread,
                    }).ToList(),
                    imConversationsLoaded = _imConversationsLoaded,
                    imActive = _imActiveConversationId,
                    imHasMore = _imHasMore,
                    selectFirstHint = _selectFirstSessionHint,
                    imMessages = _imMessages.Select(m => new { id = m.Id, mine = m.Mine, kind = m.Kind, text = m.Text, payloadJson = ImPayloadForUi(m), ts = (m.CreatedAt.Kind == System.DateTimeKind.Utc ? new System.DateTimeOffset(m.CreatedAt) : new System.DateTimeOffset(System.DateTime.SpecifyKind(m.CreatedAt, System.DateTimeKind.Utc))).ToUnixTimeMilliseconds() }).ToList(),
                    assistantDir = Services.ConciergeService.ConciergeDir,
                    conciergeOverlay = Services.ConciergeOverlayStore.GetForSession(_sessionId).Select(o => new { id = o.Id, role = o.Role, text = o.Text, ts = o.Ts }).ToList(),
                    testMode = Services.ConfigService.TestMode,
                    richPasteMode = Services.ConfigService.RichPasteMode,
                    imagePasteMode = Services.ConfigService.ImagePasteMode,
                    foldProcess = Services.ConfigService.FoldProcessAll,
                    showFollowupQuestions = Services.ConfigService.ShowReplyFollowups,
                    zoom = ChatZoomPercent,
                    theme = Services.ConfigService.Theme,
                    fontSize = Services.ConfigService.FontSize,
                    clientVersion = ClientVersion,
                    defaultWorkspace = _defaultWorkspace,
                    suggestions = GetCachedSuggestions(_workspacePath),
                    guideVersion = "3",
                    guideSeenVersion = Services.ConfigService.GuideSeenVersion,
                    confirmSkip = new { deleteSession = Services.ConfigService.SkipConfirmDeleteSession, deleteSkill = Services.ConfigService.SkipConfirmDeleteSkill, deleteMessage = Services.ConfigService.SkipConfirmDeleteMessage },
                    conn = new { server = _serverUp, cloud = _cloudUp, network = _networkUp },
                }, options: null);

                // The script call is not awaited, so this method returns before the page applies
                // the state.
                _window.RunScriptAsync($"window.clerk.setState({stateJson})");
                // Popouts get their own state JSON, and each push has its own try, so one failing
                // surface does not stop the rest.
                foreach (var pw in PopoutSurfaces())
                {
                    try { pw.RunScriptAsync("window.clerk.setState(" + BuildPopoutStateJson(pw) + ")"); } catch { }
                }
            }
            catch { }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a property setter can call this
        /// with no argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>构建按需诊断报告：客户端/会话/服务端版本 + 当天客户端日志。</summary>
        public string BuildDiagnosticsReport()
        {
            // The header section has its own try, so an exception there appends a "header error"
            // line and the log tail below is still included.
            var sb = new System.Text.StringBuilder();
            try
            {
                sb.AppendLine("Clerk 客户端诊断报告");
                sb.AppendLine($"生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"ClientVersion: {ClientVersion}");
                sb.AppendLine($"Workspace: {_workspacePath}");
                sb.AppendLine($"SessionId: {_sessionId}");
                sb.AppendLine($"SelectedModel: {_selectedModel?.Id} (provider={_selectedModel?.ProviderId}, supportsImage={_selectedModel?.SupportsImage})");
                // Falls back to _serverPath when no server object exists; the port line below is
                // then left empty.
                sb.AppendLine($"ServerPath: {_server?.ServerPath ?? _serverPath}");
                sb.AppendLine($"ServerPort: {_server?.Port}");
                var serverPath = _server?.ServerPath;
                // The file version is read only when the server path points to an existing file,
                // and any failure leaves that line out.
                if (!string.IsNullOrEmpty(serverPath) && System.IO.File.Exists(serverPath))
                {
                    try { sb.AppendLine($"ServerFileVersion: {System.Diagnostics.FileVersionInfo.GetVersionInfo(serverPath).FileVersion}"); } catch { }
                }
                sb.AppendLine($"opencode 配置: {System.IO.Path.Combine(ConfigService.ConfigHome, "opencode", "opencode.jsonc")}");
                sb.AppendLine($"Node: {DescribeRuntime(_runtimeNode)}");
                sb.AppendLine($"Python: {DescribeRuntime(_runtimePython)}");
                sb.AppendLine();
                sb.AppendLine($"客户端模型列表 ({Models.Count}):");
                // Ids are left-aligned and padded to 28 characters so the supportsImage and
                // provider columns line up.
                foreach (var m in Models) sb.AppendLine($"  {m.Id,-28} supportsImage={m.SupportsImage,-5} provider={m.ProviderId}");
            }
            catch (Exception ex) { sb.AppendLine($"header error: {ex.Message}"); }
            sb.AppendLine();
            sb.AppendLine("===== 当天客户端日志 =====");
            // Appends the tail of today's client log that ReadTail returns with a limit of 500,
            // whether or not the header succeeded.
            sb.AppendLine(LogService.ReadTail(LogService.DailyPath(), 500));
            return sb.ToString();
        }

        /// <summary>
        /// Formats a resolved runtime as "Source Version @ PrimaryExe", or "unknown" when it could
        /// not be resolved.
        /// </summary>
        private static string DescribeRuntime(RuntimeResolution r)
            => r == null ? "unknown" : $"{r.Source} {r.Version} @ {r.PrimaryExe}";

        public List<LocalSkillInfo> ListLocalSkills() => SkillLocalStore.ListLocalSkills();

        /// <summary>参考技能列表。</summary>
        public List<LocalSkillInfo> ListReferenceSkills() => SkillLocalStore.ListLocalSkills(includeManaged: true);

        public LocalSkillDetail GetLocalSkillDetail(string slug) => SkillLocalStore.GetDetail(slug);

        /// <summary>
        /// Checks run in a fixed order: managed slug, then existence, then policy enforcement. The
        /// first failing check decides the message, and nothing is deleted unless all three pass.
        /// </summary>
        public (bool ok, string msg) DeleteLocalSkill(string slug)
        {
            try
            {
                if (ConfigService.IsManagedSkillSlug(slug))
                    return (false, "受管技能（任务/内置）不可删除：" + slug);
                if (!SkillLocalStore.Exists(slug))
                    return (false, "未找到本地技能：" + slug);
                if (SkillSyncStore.IsPolicyEnforced(slug))
                    return (false, "该技能由管理员策略强制下发，不可删除：" + slug);

                // Read before Remove because removing the sync record also removes the local-only
                // flag that decides whether the cloud copy must be tombstoned.
                bool wasLocalOnly = SkillSyncStore.IsLocalOnly(slug);
                SkillLocalStore.Delete(slug);
                SkillSyncStore.Remove(slug);

                // 仅"非 local"技能才清理云端：local_only 技能从未上云，删除纯本地即可。
                if (!wasLocalOnly)
                    _ = DeleteCloudUserSkillAsync(slug);
                // The cloud task is discarded, so success is reported as soon as local deletion
                // finishes, whatever the cloud outcome.
                return (true, "已删除本地技能：" + slug);
            }
            catch (System.Exception ex) { return (false, "删除失败：" + ex.Message); }
        }

        /// <summary>删除本地自研技能时同步云端墓碑（失败不阻塞本地删除）。</summary>
        private async Task DeleteCloudUserSkillAsync(string slug)
        {
            try
            {
                // Without a token service no cloud call is made, and the local deletion still
                // stands.
                if (_tokenService == null) return;
                var api = new Services.SkillApiService(_tokenService, SiteUrl);
                var items = await api.ListUserSkillsAsync();
                // Matches the slug exactly (case-sensitive) and skips entries already marked
                // deleted, so a repeated deletion finds nothing and sends no second request.
                var match = items.FirstOrDefault(x => x.Slug == slug && !x.IsDeleted);
                if (match != null)
                {
                    await api.DeleteUserSkillAsync(match.Id);
                    DebugLog("UserSkill sync: cloud tombstone " + slug);
                }
            }
            catch (System.Exception ex)
            {
                // Failures are only logged, since the caller has already reported success.
                DebugLog("Delete cloud user skill failed: " + ex.Message);
            }
        }

        // ---- 市场 ----
        public async Task<List<CloudSkillInfo>> ListCloudSkillsAsync()
        {
            // Callers receive an empty list both when not logged in and on any error, and cannot
            // tell these cases from an empty market.
            if (_tokenService == null) return new List<CloudSkillInfo>();
            try { return await new Services.SkillApiService(_tokenService, SiteUrl).ListCloudSkillsAsync(); }
            catch { return new List<CloudSkillInfo>(); }
        }

        public async Task<(bool ok, string msg, bool conflict, string conflictName)> UploadSkillAsync(string slug, string category = null, bool overwrite = false)
        {
            try
            {
                // Guard order decides the message: managed slug, then local-only, then missing
                // category. A category is required, so every submission that reaches the API
                // carries one.
                if (ConfigService.IsManagedSkillSlug(slug))
                    return (false, "受管技能（任务/内置）不可上传/修改：" + slug, false, "");
                if (SkillSyncStore.IsLocalOnly(slug))
                    return (false, "技能大师沉淀的本地技能默认不发布市场：" + slug, false, "");
                if (string.IsNullOrWhiteSpace(category))
                    return (false, "请选择技能分类后再发布", false, "");
                // The archive is built before the login check, so a missing local skill surfaces
                // through the catch as a publish failure.
                var zip = SkillLocalStore.ZipSkill(slug);
                if (_tokenService == null)
                    return (false, "未登录", false, "");
                // 取该本地 slug 既有的提交身份，使「去云端更新」更新既有 Submission 而不新建（否则报名称重复）
                var prev = Services.SkillSyncStore.Get(slug);
                Guid? updSid = null;
                // Reuses the stored skill id so the submission updates the existing entry; a
                // missing or unparsable id leaves updSid null and a new submission is made.
                if (!string.IsNullOrWhiteSpace(prev?.SourceSkillId) && Guid.TryParse(prev.SourceSkillId, out var parsedSkillId)) updSid = parsedSkillId;
                var api = new Services.SkillApiService(_tokenService, SiteUrl);
                var r = await api.SubmitToMarketAsync(zip, slug, System.Environment.MachineName, category, updSid, overwrite);
                // A conflict returns ok false with conflict true and the existing name, so the
                // caller can confirm and call again with overwrite true.
                if (r.Conflict)
                    return (false, "市场已存在同名技能「" + (r.Name ?? "") + "」，继续将覆盖它。是否覆盖？", true, r.Name);
                // 记录本次提交结果（不覆盖既有分类/版本，重复提交不丢失），用于「技能审核/已上线」状态回显
                Services.SkillSyncStore.Set(slug, new Services.SkillOriginInfo
                {
                    Origin = prev?.Origin ?? "self",
                    SourceSkillId = string.IsNullOrWhiteSpace(r.SkillId) ? prev?.SourceSkillId : r.SkillId,
                    SourceSlug = prev?.SourceSlug,
                    Hash = Services.SkillSyncStore.ComputeHash(slug),
                    SyncedAt = System.DateTime.UtcNow,
                    DisplayName = prev?.DisplayName,
                    PolicyMode = prev?.PolicyMode,
                    MarketStatus = "reviewing",          // 刚提交：在审
                    MarketCategory = string.IsNullOrWhiteSpace(category) ? prev?.MarketCategory : category,
                    MarketVersion = prev?.MarketVersion,
                });
                // The result message names the server's skill name and version.
                var verb = r.Overwritten ? "已覆盖市场技能" : "已提交市场审核";
                return (true, verb + "：" + r.Name + "（" + r.Version + "），审核通过后进入市场", false, "");
            }
            catch (Exception ex) { return (false, "发布失败：" + ex.Message, false, ""); }
        }

        /// <summary>列出当前用户提交到市场的所有技能（含审核状态），用于「下载」页合并显示，便于触发版本更新。</summary>
        public async Task<List<MySkillSubmissionItem>> ListMySkillSubmissionsAsync()
        {
            // Failures are logged and an empty list is returned, so a listing error shows up as no
            // submissions.
            if (_tokenService == null) return new List<MySkillSubmissionItem>();
            try
            {
                var api = new Services.SkillApiService(_tokenService, SiteUrl);
                return await api.ListMySubmissionsAsync();
            }
            catch (Exception ex) { DebugLog("ListMySkillSubmissions failed: " + ex.Message); return new List<MySkillSubmissionItem>(); }
        }

        public async Task<(bool ok, string msg)> DownloadSkillAsync(string id, string slug)
        {
            try
            {
                if (_tokenService == null) return (false, "未登录");
                // Task skills need CanUseTask to be exactly true; null is treated as not enabled.
                if (ConfigService.IsTaskSkillSlug(slug) && ConfigService.CanUseTask != true)
                    return (false, "当前账号未开通任务功能");
                var api = new Services.SkillApiService(_tokenService, SiteUrl);
                // Guid.Parse throws on a malformed id, and the catch turns that into a download
                // failure message before anything is extracted.
                var data = await api.DownloadSkillAsync(Guid.Parse(id));
                // Extraction comes first, and the slug is marked as a market skill with this id
                // only after it succeeds, followed by the user-level skill sync.
                SkillLocalStore.ExtractSkill(data, slug);
                Services.SkillSyncStore.MarkMarket(slug, id, null);
                // 下载市场技能后，立刻触发用户级技能同步。
                TriggerUserSkillSync("market-install");
                return (true, "已下载到本地：" + slug);
            }
            catch (Exception ex) { return (false, "下载失败：" + ex.Message); }
        }

        /// <summary>市场分页搜索。</summary>
        public async Task<Services.MarketSearchResult> SearchMarketAsync(string keyword, string category, string sort, string requiresApiKey = null,
            int? skipCount = null, int? maxResultCount = null, string tier = null)
        {
            // Returns an empty result when not logged in or on any error. The paging and filter
            // arguments are passed through unchanged, so null values are left to
            // SearchMarketPagedAsync.
            if (_tokenService == null) return new Services.MarketSearchResult();
            try
            {
                var api = new Services.SkillApiService(_tokenService, SiteUrl);
                return await api.SearchMarketPagedAsync(keyword, category, sort, requiresApiKey, skipCount, maxResultCount, tier);
            }
            catch { return new Services.MarketSearchResult(); }
        }
    }
}
