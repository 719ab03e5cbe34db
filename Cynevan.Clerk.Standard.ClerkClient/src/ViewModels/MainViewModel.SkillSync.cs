/*
 * Drives a chat session and the user's skill packages against a local server and a cloud skill
 * service. Model and agent choices are posted per session and remembered in the _synced* fields,
 * so a repeat post for the same session and value is skipped. Background skill sync runs in a
 * fixed order: two-way user skill sync, policy skill queueing or update, market version sync, then
 * pending installs. Each of these steps is caught on its own, so one failure does not stop the
 * next. Security maintenance applies the server policy and restores a tampered config. It then
 * flushes offline audit records and reports compliance at most once every 30 minutes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    /// <summary>
    /// 主窗口 ViewModel 模块文件
    /// </summary>
    public partial class MainViewModel
    {
        /// <summary>
        /// Lowercases id and name joined by a space and matches substrings in a fixed order: low
        /// tier, then high, then mid, so the first tier that matches wins. A name holding both
        /// "mini" and "pro" is labelled low because the low check runs first. No match returns a
        /// dash.
        /// </summary>
        private static string ModelPriceLabel(string modelId, string modelName) {
            var d = (modelId + " " + modelName).ToLowerInvariant();
            if (d.Contains("deepseek") || d.Contains("flash") || d.Contains("mini") || d.Contains("kimi") || d.Contains("glm") || d.Contains("dify"))
                return "低价";
            if (d.Contains("claude") || d.Contains("opus") || d.Contains("gpt-4.1") || d.Contains("gpt-4o"))
                return "高价";
            if (d.Contains("max") || d.Contains("pro") || d.Contains("sonnet"))
                return "中价";
            return "—";
        }






        /// <summary>
        /// Unlike SyncSessionModelAsync, this has no already-synced check, so it always posts once
        /// the client is ready and a session exists. Only a success status moves the synced
        /// markers. A failure or exception is just logged and leaves the markers as they were, so a
        /// later SyncSessionModelAsync call still sees a mismatch and retries.
        /// </summary>
        private async Task SwitchModelAsync(ModelInfo model) {
            if (!_isReady || string.IsNullOrEmpty(_sessionId)) return;
            try {
                using var resp = await _http.PostAsJsonAsync($"/api/session/{_sessionId}/model", new { model = new { id = model.Id, providerID = model.ProviderId } });
                DebugLog($"[SwitchModel] {model.Id} ({model.ProviderId}) -> {(int)resp.StatusCode}");
                if (resp.IsSuccessStatusCode) { _syncedSessionId = _sessionId; _syncedModelId = model.Id; }
            }
            catch (Exception ex) { DebugLog($"[SwitchModel] failed: {ex.Message}"); }
        }



        private async Task SyncSessionModelAsync(string? sessionId = null, ModelInfo? model = null)
        {
            // A null or empty argument falls back to the current session id.
            var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId!;
            if (!_isReady || string.IsNullOrEmpty(sid)) return;
            var desired = model ?? _selectedModel;
            if (desired == null) return;
            // Skips only when this exact session and model pair already succeeded. The same model
            // on a new session id, or a new model on the same session, is posted again.
            if (_syncedSessionId == sid && _syncedModelId == desired.Id) return;
            try
            {
                var resp = await _http.PostAsJsonAsync($"/api/session/{sid}/model", new { model = new { id = desired.Id, providerID = desired.ProviderId } });
                DebugLog($"[SyncModel] {desired.Id} -> {(int)resp.StatusCode}");
                // The markers move only on success, so a failed post is retried on the next call
                // instead of being treated as done.
                if (resp.IsSuccessStatusCode)
                {
                    _syncedSessionId = sid;
                    _syncedModelId = desired.Id;
                }
            }
            catch (Exception ex) { DebugLog($"[SyncModel] failed: {ex.Message}"); }
        }

        private async Task SyncSessionAgentAsync(string? sessionId = null, string? agentMode = null)
        {
            var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId!;
            // Resolves the mode before the readiness check, so an explicit argument wins over
            // _agentMode.
            var mode = agentMode ?? _agentMode;
            if (!_isReady || string.IsNullOrEmpty(sid)) return;
            // Same short-circuit as the model sync: the mode is only re-posted when the session or
            // the mode differs from the last successful post.
            if (_syncedAgentSessionId == sid && _syncedAgentMode == mode) return;
            try
            {
                using var resp = await _http.PostAsJsonAsync($"/api/session/{sid}/agent", new { agent = mode });
                DebugLog($"[SyncAgent] {mode} -> {(int)resp.StatusCode}");
                if (resp.IsSuccessStatusCode)
                {
                    _syncedAgentSessionId = sid;
                    _syncedAgentMode = mode;
                }
            }
            catch (Exception ex) { DebugLog($"[SyncAgent] failed: {ex.Message}"); }
        }

        // ════════════════════════════════════════════════
        // 云端技能（多技能 + 执行流追踪）
        // ════════════════════════════════════════════════

        /// <summary>启动后静默取一次技能列表，给欢迎页 Hero 用</summary>
        private async Task LoadCloudSkillListAsync()
        {
            // On failure, the previous _cloudSkills value is left unchanged.
            try { _cloudSkills = await ListCloudSkillsAsync(); }
            catch (Exception ex) { DebugLog($"Load skills failed: {ex.Message}"); }
        }

        /// <summary>
        /// 不阻塞就绪：串行执行 用户技能双向同步 → 策略队列 → 已安装市场技能版本更新 → 待安装技能处理
        /// </summary>
        private async Task SyncSkillsInBackgroundAsync()
        {
            // Without a token service, none of the cloud steps can authenticate, so the whole
            // chain is skipped.
            if (_tokenService == null) return;
            var sw = Stopwatch.StartNew();
            // Each step has its own catch, so a throwing step is logged and the next one still
            // runs. Pending installs are processed last, after the policy step has added its
            // queued installs.
            try { await SyncUserSkillsAsync(); }
            catch (Exception e) { DebugLog("User skill sync failed: " + e.Message); }
            try { await QueuePolicySkillInstallsAsync(); }
            catch (Exception e) { DebugLog("Queue policy skills failed: " + e.Message); }
            try { await SyncLocalMarketVersionsAsync(); }
            catch (Exception e) { DebugLog("Sync local market versions failed: " + e.Message); }
            try { await TryProcessPendingSkillInstallsAsync(); }
            catch (Exception e) { DebugLog("Pending skill install failed: " + e.Message); }
            DebugLog($"[Skills] background sync done in {sw.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// 触发市场版本检查（仅在距上次已过 MarketVersionSyncInterval 时执行）。
        /// </summary>
        public void TriggerMarketSyncIfDue()
        {
            // The elapsed time since _lastMarketVersionSyncUtc is only compared here, not set.
            if (_tokenService == null) return;
            if (DateTime.UtcNow - _lastMarketVersionSyncUtc < MarketVersionSyncInterval)
                return;
            // Fire-and-forget on the thread pool. The exception is caught inside the task, so it
            // is logged rather than left unobserved.
            _ = Task.Run(async () =>
            {
                try { await SyncLocalMarketVersionsAsync(); }
                catch (Exception ex) { DebugLog("Market sync (panel) failed: " + ex.Message); }
            });
        }

        /// <summary>
        /// 账号级用户技能双向同步：
        ///  1) 上传所有本地技能（云没有 / hash 不同，且本地比快照新）
        ///  2) 下载/删除云端技能到本地（本地没有或 hash 不同，云比本地新）
        /// 删除语义：以 DeletedAt 为准 — 本地文件 mtime 晚于删除时间才会重传（视为重建），
        /// 否则按云端删除处理。使用 _userSkillSyncing 原子锁防止并发重入。
        /// 返回（上传数, 下载数, 删除数）。
        /// </summary>
        public async Task<(int uploaded, int downloaded, int deleted)> SyncUserSkillsAsync()
        {
            int uploaded = 0, downloaded = 0, deleted = 0;
            if (_tokenService == null) return (0, 0, 0);
            // Swaps the flag from 0 to 1 only when it is 0. A concurrent caller returns zeros
            // immediately instead of waiting, so a (0, 0, 0) result can also mean the sync was
            // skipped.
            if (Interlocked.CompareExchange(ref _userSkillSyncing, 1, 0) != 0)
            {
                DebugLog("UserSkill sync: skipped (another sync is running)");
                return (0, 0, 0);
            }
            try
            {
                var api = new SkillApiService(_tokenService, SiteUrl);
                var cloud = await api.ListUserSkillsAsync();
                // Tombstoned entries are left out here, so they are neither matched by the upload
                // loop nor downloaded.
                var cloudActive = cloud.Where(x => !x.IsDeleted).ToList();

                // 0) 先处理云端已删除的技能：按墓碑(DeletedAt)比较本地文件修改时间
                //    - 本地没有 → 跳过
                //    - local_only（本地永久删除意图）→ 跳过（本端 tombstone 赢）
                //    - tombstone 时间 > 本地修改时间 → 按云删除，删本地
                //    - tombstone 时间 ≤ 本地修改时间 → 本地更新，跳过删除，留给上传分支重新上传复活
                foreach (var d in cloud.Where(x => x.IsDeleted).ToList())
                {
                    try
                    {
                        if (!SkillLocalStore.Exists(d.Slug)) continue;
                        if (SkillSyncStore.IsLocalOnly(d.Slug)) continue;
                        // Returns DateTime.MinValue when the folder is missing or unreadable, so
                        // any tombstone time beats it.
                        var localWrite = GetLocalSkillWriteTimeUtc(d.Slug);
                        // Uses LastSyncedAt when DeletedAt is missing. With neither, ts has no
                        // value and the local copy is kept. For example, a tombstone at 10:00 with
                        // the newest local file at 09:30 deletes the local copy. A local write at
                        // 10:05 keeps it, and because its slug is not in cloudActive, the upload
                        // loop sends it again.
                        var ts = d.DeletedAt ?? d.LastSyncedAt;
                        if (ts.HasValue && ts.Value > localWrite)
                        {
                            SkillLocalStore.Delete(d.Slug);
                            SkillSyncStore.Remove(d.Slug);
                            deleted++;
                            DebugLog($"UserSkill sync: removed local by tombstone {d.Slug} ({ts:o} > {localWrite:o})");
                        }
                        else
                        {
                            DebugLog($"UserSkill sync: keep local {d.Slug} (local newer than tombstone, will re-upload)");
                        }
                    }
                    catch (Exception ex) { DebugLog($"UserSkill sync: tombstone {d.Slug} failed: {ex.Message}"); }
                }

                // Listed after the tombstone pass, so skills just deleted there are not uploaded
                // again below.
                var local = SkillLocalStore.ListLocalSkills(false);
                var localSlugs = local.Select(x => x.Slug).ToHashSet();
                // Case-insensitive lookup; if two cloud slugs differ only by case, the later one
                // wins.
                var cloudBySlug = new Dictionary<string, UserSkillItem>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in cloudActive) cloudBySlug[c.Slug] = c;

                // 1) 上传/补传：本地有
                var uploadFailures = new List<string>();
                foreach (var ls in local)
                {
                    try
                    {
                        // Managed slugs are never uploaded, and any snapshot already recorded for
                        // them is removed.
                        if (ConfigService.IsManagedSkillSlug(ls.Slug))
                        {
                            // 代码管理的内置技能：不上传，清理误入的同步快照
                            SkillSyncStore.Remove(ls.Slug);
                            continue;
                        }
                        // Local-only slugs are never uploaded; the download loop below skips them
                        // as well.
                        if (SkillSyncStore.IsLocalOnly(ls.Slug)) continue;
                        var localHash = SkillSyncStore.ComputeHash(ls.Slug);
                        cloudBySlug.TryGetValue(ls.Slug, out var cs);
                        // Matching hash with a package present means the cloud already holds this
                        // content, so only the local origin record is refreshed.
                        if (cs != null && !string.IsNullOrEmpty(cs.Hash) && cs.Hash == localHash && cs.HasPackage)
                        {
                            EnsureOriginRecord(ls.Slug, cs);
                            continue;
                        }
                        // 云端 hash 相同但压缩包丢了 → 进入上传分支重新上传
                        if (cs != null && cs.Hash == localHash && !cs.HasPackage)
                        {
                            DebugLog($"UserSkill sync: cloud package missing for {ls.Slug}, re-uploading");
                        }
                        var localWrite = GetLocalSkillWriteTimeUtc(ls.Slug);
                        // 云端更新则从云拉（避免用旧本地覆盖最新云端）
                        if (cs != null && !string.IsNullOrEmpty(cs.Hash) && cs.Hash != localHash
                            && cs.ContentModifiedAt.HasValue
                            && cs.ContentModifiedAt.Value > localWrite)
                        {
                            await DownloadUserSkillToLocalAsync(api, cs);
                            downloaded++;
                            continue;
                        }
                        var info = SkillSyncStore.Get(ls.Slug);
                        // Origin code 0 means market and 1 means anything else. This matches
                        // EnsureOriginRecord, which maps cloud Origin 0 back to "market".
                        int origin = info?.Origin == "market" ? 0 : 1;
                        // The content counts as edited when there is no snapshot, or when the
                        // snapshot hash differs from the hash just computed.
                        var isNew = info == null || string.IsNullOrEmpty(info.Hash) || info.Hash != localHash;
                        // 本地编辑（新建/覆盖）时写入新的版本戳
                        if (isNew)
                        {
                            // The stamp is written into SKILL.md before zipping, so the uploaded
                            // package carries it. localHash was computed before this write.
                            var autoVer = SkillSyncStore.NewVersionStamp();
                            BumpLocalSkillVersion(ls.Slug, autoVer);
                        }
                        var bytes = SkillLocalStore.ZipSkill(ls.Slug);
                        var meta = await api.UploadUserSkillAsync(
                            bytes, ls.Slug, origin, info?.SourceSkillId, info?.SourceSlug,
                            localWrite);
                        // Stores the hash returned by the upload rather than localHash. It also
                        // keeps the earlier origin, source, policy and market fields, and falls
                        // back to the earlier display name when the server returns a blank one.
                        SkillSyncStore.Set(ls.Slug, new SkillOriginInfo
                        {
                            Origin = info?.Origin ?? "self",
                            SourceSkillId = info?.SourceSkillId,
                            SourceSlug = info?.SourceSlug,
                            Hash = meta.Hash,
                            SyncedAt = DateTime.UtcNow,
                            DisplayName = string.IsNullOrWhiteSpace(meta.Name) ? info?.DisplayName : meta.Name,
                            PolicyMode = info?.PolicyMode,
                            MarketStatus = info?.MarketStatus,
                            MarketCategory = info?.MarketCategory,
                            MarketVersion = info?.MarketVersion
                        });
                        uploaded++;
                    }
                    catch (Exception ex)
                    {
                        // A failing skill is recorded and the loop moves on to the rest.
                        uploadFailures.Add(ls.Slug);
                        DebugLog($"UserSkill sync: upload {ls.Slug} failed: {ex.Message}");
                    }
                }

                // 2) 下载：云端有、本地缺
                var downloadFailures = new List<string>();
                foreach (var cs in cloudActive)
                {
                    // localSlugs was taken before the upload loop, so a skill already downloaded
                    // there is in the set and is not fetched twice.
                    if (!localSlugs.Contains(cs.Slug) && !ConfigService.IsManagedSkillSlug(cs.Slug)
                        && !SkillSyncStore.IsLocalOnly(cs.Slug))
                    {
                        try { await DownloadUserSkillToLocalAsync(api, cs); downloaded++; }
                        catch (Exception ex) { downloadFailures.Add(cs.Slug); DebugLog($"UserSkill sync: download {cs.Slug} failed: {ex.Message}"); }
                    }
                }

                // 3) 推进变更拉取游标
                try
                {
                    // Only moves the cursor to the highest returned Seq; the change entries are
                    // not otherwise applied here. Errors are swallowed and leave the cursor where
                    // it was.
                    var changes = await api.GetUserSkillChangesAsync(SkillSyncStore.GetCursor());
                    if (changes != null && changes.Count > 0)
                        SkillSyncStore.SetCursor(changes.Max(x => x.Seq));
                }
                catch { }

                DebugLog($"UserSkill sync done: up={uploaded} down={downloaded} del={deleted} cloud={cloudActive.Count} local={local.Count}"
                    + (uploadFailures.Count > 0 ? $" uploadFailed=[{string.Join(",", uploadFailures)}]" : "")
                    + (downloadFailures.Count > 0 ? $" downloadFailed=[{string.Join(",", downloadFailures)}]" : ""));
                return (uploaded, downloaded, deleted);
            }
            finally
            {
                // Runs even when listing or a later step throws, so the next sync is not blocked
                // forever.
                Interlocked.Exchange(ref _userSkillSyncing, 0);
            }
        }

        /// <summary>
        /// 主动触发用户技能双向同步（防抖）。
        /// force=true 时绕过防抖。
        /// </summary>
        public void TriggerUserSkillSync(string reason, bool force = false)
        {
            if (_tokenService == null) return;
            // A non-forced call within UserSkillTriggerDebounce of the last trigger is dropped
            // without starting a sync.
            if (!force)
            {
                var now = DateTime.UtcNow;
                if (now - _lastUserSkillTriggerUtc < UserSkillTriggerDebounce) return;
                _lastUserSkillTriggerUtc = now;
            }
            else
            {
                // A forced call also resets the timestamp, so a non-forced call right after it is
                // debounced.
                _lastUserSkillTriggerUtc = DateTime.UtcNow;
            }
            DebugLog($"UserSkill sync: triggered by {reason}");
            // If a sync is already running, the Interlocked guard makes this run return at once.
            _ = Task.Run(async () =>
            {
                try
                {
                    await SyncUserSkillsAsync();
                }
                catch (Exception ex)
                {
                    DebugLog($"UserSkill sync ({reason}) failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// 手动同步：用户技能双向同步 + 已安装市场技能版本更新。
        /// </summary>
        public async Task<(bool Ok, string Message)> SyncSkillsAsync()
        {
            try
            {
                // Returns a failure message (not signed in) instead of throwing.
                if (_tokenService == null) return (false, "未登录");
                // 1) 双向同步用户技能（上传本地 + 下载缺失）
                var (up, down, del) = await SyncUserSkillsAsync();
                // 2) 已安装市场技能的版本自动更新
                var updated = await SyncLocalMarketVersionsAsync();
                var updText = updated > 0 ? $"，市场更新 {updated}" : "";
                return (true, $"同步完成：上传 {up}，下载 {down}，删除 {del}{updText}");
            }
            catch (Exception ex)
            {
                return (false, "同步失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Takes the newest UTC write time across the folder itself and every file beneath it. A
        /// missing or unreadable folder gives DateTime.MinValue, so any cloud time compares as
        /// newer.
        /// </summary>
        private static DateTime GetLocalSkillWriteTimeUtc(string slug)
        {
            try
            {
                var dir = Path.Combine(SkillLocalStore.SkillsRoot, slug);
                if (!Directory.Exists(dir)) return DateTime.MinValue;

                var t = Directory.GetLastWriteTimeUtc(dir);
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    var ft = File.GetLastWriteTimeUtc(f);
                    if (ft > t) t = ft;
                }
                return t;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }


        /// <summary>
        /// 把本地技能 SKILL.md frontmatter 的 version 字段设为指定版本；版本相同时不写盘（不影响 hash/mtime）。
        /// </summary>
        private static void BumpLocalSkillVersion(string slug, string version)
        {
            try
            {
                var dir = Path.Combine(SkillLocalStore.SkillsRoot, slug);
                var path = Path.Combine(dir, "SKILL.md");
                if (!File.Exists(path)) return;
                var text = File.ReadAllText(path);
                // Item3 of the parsed frontmatter is the version string.
                if (SkillLocalStore.ParseFrontmatter(text).Item3 == version) return;
                File.WriteAllText(path, SkillLocalStore.SetFrontmatterVersion(text, version));
                DebugLog($"Skill version bumped: {slug} -> v{version}");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed bump does not stop the upload that
                // follows it.
                DebugLog($"Bump skill version failed {slug}: {ex.Message}");
            }
        }

        /// <summary>
        /// Lays the user's cloud copy of a skill down under its slug, replacing the local folder,
        /// and records its origin with the cloud hash so the next sync sees it unchanged.
        /// </summary>
        private static async Task DownloadUserSkillToLocalAsync(SkillApiService api, UserSkillItem cs)
        {
            var bytes = await api.DownloadUserSkillAsync(cs.Id);
            SkillLocalStore.ExtractSkill(bytes, cs.Slug);
            EnsureOriginRecord(cs.Slug, cs);
        }

        private static void EnsureOriginRecord(string slug, UserSkillItem cs)
        {
            var info = SkillSyncStore.Get(slug);
            // Rewrites the record only when there is none or its hash no longer matches the
            // cloud's.
            if (info == null || info.Hash != cs.Hash)
            {
                // Source ids take the cloud value when it is non-blank and otherwise keep the
                // local value. Market status, category and version always come from the local
                // record.
                SkillSyncStore.Set(slug, new SkillOriginInfo
                {
                    Origin = cs.Origin == 0 ? "market" : "self",
                    SourceSkillId = !string.IsNullOrWhiteSpace(cs.SourceSkillId) ? cs.SourceSkillId : info?.SourceSkillId,
                    SourceSlug = !string.IsNullOrWhiteSpace(cs.SourceSlug) ? cs.SourceSlug : info?.SourceSlug,
                    Hash = cs.Hash,
                    SyncedAt = DateTime.UtcNow,
                    DisplayName = cs.Name,
                    MarketStatus = info?.MarketStatus,      // 云端不返市场状态，保留本地计算值
                    MarketCategory = info?.MarketCategory,
                    MarketVersion = info?.MarketVersion
                });
            }
        }

        /// <summary>
        /// 按当前策略分配的技能：已安装的按版本更新，未安装的加入安装队列。
        /// </summary>
        private async Task QueuePolicySkillInstallsAsync()
        {
            if (_tokenService == null) return;
            var api = new SkillApiService(_tokenService, SiteUrl);
            var policySkills = await api.GetMyPolicySkillsAsync();
            if (policySkills == null || policySkills.Count == 0) return;

            int queued = 0, updated = 0;
            foreach (var s in policySkills)
            {
                if (string.IsNullOrEmpty(s.SkillId)) continue;
                // The slug is derived from the policy skill's name through MarketSlugify.
                var slug = MarketSlugify(s.Name);
                // A managed slug is handled only when ConfigService.CanUseTask is exactly true;
                // false or null skips it.
                if (ConfigService.IsManagedSkillSlug(slug) && ConfigService.CanUseTask != true) continue;

                // Finds the install by slug folder first, then by source skill id. This catches a
                // copy installed under a different slug.
                var installedSlug = SkillLocalStore.Exists(slug) ? slug : SkillSyncStore.FindSlugBySourceSkillId(s.SkillId);
                if (!string.IsNullOrEmpty(installedSlug))
                {
                    var localVersion = ReadLocalSkillVersion(installedSlug);
                    // An empty local version counts as older, so a skill with no version in its
                    // frontmatter is updated.
                    if (IsNewerVersion(s.Version, localVersion))
                    {
                        try
                        {
                            var bytes = await api.DownloadMarketSkillAsync(s.SkillId);
                            SkillLocalStore.ExtractSkill(bytes, installedSlug);
                            // Writes the policy version into SKILL.md so the next
                            // ReadLocalSkillVersion sees it and the update is not repeated.
                            BumpLocalSkillVersion(installedSlug, s.Version);
                            SkillSyncStore.MarkMarket(installedSlug, s.SkillId, null, s.Name, s.Mode, s.Category, s.Version);
                            updated++;
                            DebugLog($"Policy skill updated: {installedSlug} {localVersion} -> {s.Version}");
                        }
                        catch (Exception ex)
                        {
                            DebugLog($"Policy skill update failed: {installedSlug} {ex.Message}");
                        }
                        // Skips SetPolicyMode because MarkMarket has already recorded s.Mode.
                        continue;
                    }
                    // No newer version: only the policy mode is refreshed.
                    SkillSyncStore.SetPolicyMode(installedSlug, s.Mode);
                }
                else
                {
                    // Not installed under either lookup, so it joins the install queue.
                    QueueMarketInstall(s.SkillId, s.Name, false, s.Mode);
                    queued++;
                }
            }
            DebugLog($"Policy skills: assigned={policySkills.Count}, queued={queued}, updated={updated}");
        }

        /// <summary>
        /// Returns an empty string when SKILL.md is missing, has no version, or cannot be read.
        /// </summary>
        private static string ReadLocalSkillVersion(string slug)
        {
            try
            {
                var path = Path.Combine(SkillLocalStore.SkillsRoot, slug, "SKILL.md");
                if (!File.Exists(path)) return "";
                return SkillLocalStore.ParseFrontmatter(File.ReadAllText(path)).Item3 ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A blank market version never counts as newer, and a blank local version always loses.
        /// Otherwise two dotted versions compare numerically, so "1.10" is newer than "1.9", and
        /// any other pair of trimmed strings compares ordinally; equal versions return false.
        /// </summary>
        private static bool IsNewerVersion(string marketVersion, string localVersion)
        {
            if (string.IsNullOrWhiteSpace(marketVersion)) return false;
            if (string.IsNullOrWhiteSpace(localVersion)) return true;
            if (Version.TryParse(marketVersion.Trim(), out var mv) && Version.TryParse(localVersion.Trim(), out var lv)) return mv > lv;
            return string.CompareOrdinal(marketVersion.Trim(), localVersion.Trim()) > 0;
        }

        /// <summary>
        /// 安全策略接口（未登录时为 null）。
        /// </summary>
        private SecurityPolicyApiService? SecurityApi =>
            _tokenService != null ? new SecurityPolicyApiService(_tokenService, SiteUrl) : null;

        /// <param name="restartIfChanged">策略有变化时是否按需重启 opencode-serve</param>
        private async Task RefreshSecurityPolicyAsync(bool restartIfChanged = true)
        {
            // SecurityApi builds a new service on each access and is null when not signed in.
            var api = SecurityApi;
            if (api == null) return;

            var effective = await api.GetMyPolicyAsync();
            if (effective == null) return;

            // ApplyFromServer reports whether anything changed. An unchanged policy skips the
            // audit record, the config refresh and any restart.
            var changed = SecurityPolicyService.ApplyFromServer(
                effective.PolicyJson,
                effective.PolicyVersion);

            if (!changed) return;

            DebugLog($"[Security] policy v{effective.PolicyVersion} applied");
            SecurityAuditReporter.Record(
                "policy-applied", "policy", "", "", "v" + effective.PolicyVersion, "applied");

            // A failing permission config refresh is swallowed so the restart logic below still
            // runs.
            try { ConfigService.RefreshPermissionConfig(); } catch { }

            if (!restartIfChanged) return;
            if (!_isReady) return;

            // While a request is processing or the worker has an active session, the restart is
            // only flagged in _securityPolicyPendingRestart and not performed here.
            if (_isProcessing || (_worker?.HasActiveSession ?? false))
            {
                _securityPolicyPendingRestart = true;
                return;
            }

            await RestartServerForSecurityPolicyAsync();
        }

        /// <summary>主动读取当前生效策略并执行安全维护</summary>
        public async System.Threading.Tasks.Task SyncSecurityPolicyAsync()
        {
            // The policy is applied first, so the maintenance pass below runs after any new policy
            // and permission config are in place.
            await RefreshSecurityPolicyAsync(restartIfChanged: true);
            await MaintainSecurityAsync();
        }


        /// <summary>
        /// 安全心跳：完整性校验、补发离线审计、定时合规上报。
        /// </summary>
        private async System.Threading.Tasks.Task MaintainSecurityAsync()
        {
            var api = SecurityApi;
            if (api == null) return;

            // 1) 配置完整性校验（离线可判）— 防有人手改 opencode.jsonc 偏离策略
            bool integrityOk = true;
            string detail = "";
            try
            {
                // When the config has drifted, it is rewritten from policy and a deny audit record
                // is logged. The detail text goes into the compliance report.
                integrityOk = ConfigService.IsSecurityConfigIntact();
                if (!integrityOk)
                {
                    ConfigService.RefreshPermissionConfig();
                    SecurityAuditReporter.Record("config-tampered", "opencode.jsonc", "", "", "config-integrity", "deny");
                    detail = "配置文件被本地修改，已按策略还原"; // 心跳/上报 detail 面向管理员，留中文
                    DebugLog("[Security] config integrity violation, restored");
                }
            }
            catch { }

            // 2) 补发离线审计
            await SecurityAuditReporter.FlushAsync(api);

            // 3) 合规上报（30 分钟一次，失败不重发）
            if ((DateTime.UtcNow - _lastComplianceReport).TotalMinutes >= 30 || _lastComplianceReport == DateTime.MinValue)
            {
                _lastComplianceReport = DateTime.UtcNow;
                // Tool ids are read from the local server and included in the compliance payload.
                var ids = await ReadServerToolIdsAsync();
                var compliance = SecurityAuditReporter.BuildCompliance(
                    ClientUpdateService.CurrentVersionText, ServerVersionText, integrityOk, ids, detail);
                await api.ReportComplianceAsync(compliance);
            }
        }
    }
}
