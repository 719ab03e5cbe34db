/*
 * Tears down a remote-controlled browser host, submits feedback, reconciles installed skills with
 * the skill market, and uploads a recorded skill. The remote teardown runs in a fixed order: it
 * drops the host from `_remoteHosts`, unblocks and briefly awaits the relay pump, closes the event
 * stream, clears buffered output under the host's gate, leaves the relay, then restores the page
 * banner and title. Market sync makes one pass over the local skills and reads and writes each
 * skill's sync record through `SkillSyncStore`. For each skill it either re-links the record to a
 * catalog entry, marks it as no longer listed, downloads newer content, or refreshes the stored
 * market metadata. Results reach the web page through `window.clerk` script callbacks.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Cynevan.Clerk.Standard.ClerkClient;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        private enum LlmConfigLoadResult { Failed, Unchanged, Rotated, Blocked }
        private enum ResumeVerdict { Resume, PlatformManaged, Defer, Drop }

        /// <summary>
        /// Tear down one browser-controlled remote controller and tell the
        /// browser that the session is free again.
        /// </summary>
        private async Task StopRemoteHostAsync(RemoteHost host, string reason)
        {
            // The host is removed from the map before anything is awaited, so the `Count` check at
            // the end sees it gone and later lookups by this sid no longer find it.
            _remoteHosts.Remove(host.Sid);
            StopHostStatusWatch(host);
            // Unblock any turn waiting on this controller.
            try { host.RelayQueue?.Writer.TryComplete(); } catch { }
            // Give the turn a moment to fail out / restore its state first.
            if (host.RelayPump != null)
            {
                // The wait is capped at 1.5 s by racing a delay. The pump is not cancelled if it
                // is still running, and any exception it ends with is swallowed here.
                try { await Task.WhenAny(host.RelayPump, Task.Delay(1500)); }
                catch { }
            }
            // The stream is stopped before it is disposed. Errors are ignored so the rest of the
            // teardown still runs.
            try
            {
                host.Sse?.Stop();
                host.Sse?.Dispose();
            }
            catch { }
            // The timer and the pending-part buffer are cleared under `host.Gate`, so this happens
            // as one step with respect to any other code holding the same lock.
            lock (host.Gate)
            {
                try { host.FlushTimer?.Dispose(); } catch { }
                host.FlushTimer = null;
                host.PendingByPart.Clear();
            }
            // A failed or throwing leave is ignored, and `Forget` still runs afterwards, so the
            // relay drops this sid either way.
            try { if (_remoteRelay != null) await _remoteRelay.LeaveAsync(host.Sid, reason); }
            catch { }
            _remoteRelay?.Forget(host.Sid);
            // Hand the browser's banner back.
            await RunUi("window.clerk.remoteReleased()");
            // If that was the last host, let the webview own the title again.
            if (_remoteHosts.Count == 0) SetControlledTitle(false);
            DebugLog($"[remote] host stopped sid={host.Sid} reason={reason}");
        }

        // ==================== 上传反馈：提交到云端 ====================
        /// <summary>把反馈内容（纯文本 / 图片数据 / 附件 JSON）提交到云端。</summary>
        internal async Task<(bool Ok, string ErrorMessage)> SubmitFeedbackAsync(
            string text, string imageBase64, string attachmentsJson)
        {
            // Checks run in order: with no token service the call fails as not logged in, and text
            // that is null or only whitespace fails as empty. Only trimmed text is sent, so "  hi
            // " goes out as "hi". A null image becomes "", while `attachmentsJson` is passed on
            // unchanged.
            if (_tokenService == null)
                return (false, "未登录，无法提交到云端");
            var trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
                return (false, "请先填写反馈内容");
            return await new FeedbackApiService(_tokenService, SiteUrl)
                .SubmitAsync(trimmed, ClientVersion, imageBase64 ?? "", attachmentsJson);
        }

        // === 市场版本号检查：本地已装且来源是市场的 skill，版本号低于服务端则自动下新包更新 ===
        private async Task<int> SyncLocalMarketVersionsAsync()
        {
            // With no token the method returns 0 and does not stamp `_lastMarketVersionSyncUtc`.
            // Otherwise the stamp is set before any work, even if every skill then fails.
            if (_tokenService == null) return 0;
            _lastMarketVersionSyncUtc = DateTime.UtcNow;
            var api = new SkillApiService(_tokenService, SiteUrl);
            var lookup = new MarketSkillLookup { Api = api };
            int updated = 0;
            // 我的提交缓存 + 加载标记在一次检查内共用。
            Dictionary<string, MySkillSubmissionItem> submissions = null;
            bool submissionsLoaded = false;
            Dictionary<string, MarketSkillItem> catalog = null;
            bool catalogLoaded = false;
            // Each skill has its own try block, so one failure is logged and the loop moves on to
            // the next skill.
            foreach (var skill in SkillLocalStore.ListLocalSkills(false))
            {
                try
                {
                    var sync = SkillSyncStore.Get(skill.Slug);
                    // Skills with no sync record or no source id were never linked to the market
                    // and are left alone.
                    if (sync == null || string.IsNullOrWhiteSpace(sync.SourceSkillId)) continue;
                    MarketSkillItem item = null;
                    // A lookup that throws skips only this skill for this pass. A null result
                    // means the market did not return the entry, and that leads to the remap
                    // attempt below.
                    try { item = await api.TryGetMarketItemAsync(sync.SourceSkillId); }
                    catch (Exception exItem)
                    {
                        DebugLog($"Market version sync skipped {skill.Slug}: {exItem.Message}");
                        continue;
                    }
                    bool wasMarket = sync.Origin == "market";
                    // When a catalog match is found, the record is re-pointed at it and marked as
                    // market and published, and `item` is set to the match. Processing then
                    // continues as if the entry had been found, so this skill can be counted a
                    // second time further down.
                    if (item == null)
                    {
                        // 记录的市场来源在市场里查不到了：先看能不能把本地 skill 重新关联回市场条目。
                        MarketSkillItem byName = await lookup.FindCatalogItemAsync(sync, skill);
                        if (byName != null && !string.IsNullOrWhiteSpace(byName.Id))
                        {
                            sync.SourceSkillId = byName.Id;
                            sync.Origin = "market";
                            sync.MarketStatus = "published";
                            if (!string.IsNullOrWhiteSpace(byName.Name)) sync.DisplayName = byName.Name;
                            if (!string.IsNullOrWhiteSpace(byName.Category)) sync.MarketCategory = byName.Category;
                            if (!string.IsNullOrWhiteSpace(byName.Version)) sync.MarketVersion = byName.Version;
                            SkillSyncStore.Set(skill.Slug, sync);
                            wasMarket = true;
                            item = byName;
                            updated++;
                            DebugLog($"Market source remapped: {skill.Slug} -> {byName.Id}");
                        }
                    }
                    // When there is still no entry, the status comes from the user's own
                    // submission. Status 0 gives "rejected", status 1 gives "reviewing", and no
                    // submission or any other status gives "removed".
                    if (item == null)
                    {
                        // 已下架或被退回：把本地记录改为「只自己用」，并据我的提交更新列表里的状态。
                        var (found, sub) = await lookup.FindSubmissionAsync(sync.SourceSkillId);
                        var status = !found
                            ? "removed"
                            : sub == null ? "removed"
                            : sub.Status == 0 ? "rejected"
                            : sub.Status == 1 ? "reviewing"
                            : "removed";
                        bool changed = false;
                        // Only a market-origin record is switched to "self". The record is
                        // written, and counted, only when the origin or the status actually
                        // changed.
                        if (wasMarket)
                        {
                            sync.Origin = "self";
                            changed = true;
                        }
                        // The comparison ignores case, so a stored "Removed" is not rewritten to
                        // "removed".
                        if (!string.Equals(sync.MarketStatus, status, StringComparison.OrdinalIgnoreCase))
                        {
                            sync.MarketStatus = status;
                            changed = true;
                        }
                        if (changed)
                        {
                            SkillSyncStore.Set(skill.Slug, sync);
                            updated++;
                            DebugLog($"Market relation fixed: {skill.Slug} origin={sync.Origin} status={status}");
                        }
                        continue;
                    }
                    // 服务端版本一律按原始字符串记录。
                    var marketVersion = (item.Version ?? "").Trim();
                    // A blank server version ends processing for this skill. Its status, name and
                    // category are then not refreshed in this pass.
                    if (string.IsNullOrEmpty(marketVersion)) continue;
                    // 本地内容与上次同步的哈希一致（用户没改过）时才自动覆盖。
                    var localHash = SkillSyncStore.ComputeHash(skill.Slug);
                    // A record with no stored hash counts as modified. Local content is therefore
                    // only overwritten when a baseline exists and matches the current hash,
                    // compared without regard to case.
                    bool unmodified = !string.IsNullOrEmpty(sync.Hash)
                        && string.Equals(sync.Hash, localHash, StringComparison.OrdinalIgnoreCase);
                    bool needUpdate = IsNewerVersion(marketVersion, skill.Version);
                    // A download happens only when all three conditions hold. Every other case,
                    // including a newer version on modified content, falls to the metadata refresh
                    // below.
                    if (wasMarket && needUpdate && unmodified)
                    {
                        try
                        {
                            // The steps run in order: extract over the slug, bump the version,
                            // then hash again, so the stored hash is the new unmodified baseline.
                            // If any step throws, the old record stays and the update is retried
                            // on the next pass.
                            var bytes = await api.DownloadMarketSkillAsync(item.Id);
                            SkillLocalStore.ExtractSkill(bytes, skill.Slug);
                            BumpLocalSkillVersion(skill.Slug, marketVersion);
                            SkillSyncStore.Set(skill.Slug, new SkillOriginInfo
                            {
                                Origin = "market",
                                SourceSkillId = sync.SourceSkillId,
                                SourceSlug = sync.SourceSlug,
                                Hash = SkillSyncStore.ComputeHash(skill.Slug),
                                SyncedAt = DateTime.UtcNow,
                                DisplayName = string.IsNullOrWhiteSpace(item.Name) ? sync.DisplayName : item.Name,
                                PolicyMode = sync.PolicyMode,
                                // 市场侧已发布（从公开列表里查到的），版本也同步刷新。
                                MarketStatus = "published",
                                MarketCategory = string.IsNullOrWhiteSpace(item.Category) ? sync.MarketCategory : item.Category,
                                MarketVersion = marketVersion
                            });
                            updated++;
                            DebugLog($"Market skill updated: {skill.Slug} {skill.Version} -> v{marketVersion} (content refreshed)");
                        }
                        catch (Exception exDl)
                        {
                            DebugLog($"Market skill update failed {skill.Slug}: {exDl.Message}");
                        }
                    }
                    else
                    {
                        // 市场还在，查到的才是「已发布」；名称 / 分类 / 版本随服务端刷新。
                        bool changed = false;
                        // Each field is replaced only when the server value is non-blank and
                        // differs by ordinal comparison, so unchanged data causes no write.
                        if (!string.Equals(sync.MarketStatus, "published", StringComparison.OrdinalIgnoreCase))
                        {
                            sync.MarketStatus = "published";
                            changed = true;
                        }
                        if (!string.IsNullOrWhiteSpace(item.Name) && !string.Equals(item.Name, sync.DisplayName, StringComparison.Ordinal))
                        {
                            sync.DisplayName = item.Name;
                            changed = true;
                        }
                        if (!string.IsNullOrWhiteSpace(item.Category) && !string.Equals(item.Category, sync.MarketCategory, StringComparison.Ordinal))
                        {
                            sync.MarketCategory = item.Category;
                            changed = true;
                        }
                        if (!string.IsNullOrWhiteSpace(marketVersion) && !string.Equals(marketVersion, sync.MarketVersion, StringComparison.Ordinal))
                        {
                            sync.MarketVersion = marketVersion;
                            changed = true;
                        }
                        // 非市场来源但本地未改动：只把本地版本号对齐服务端并重算基线。
                        if (!wasMarket && needUpdate && unmodified)
                        {
                            // Only the version number is bumped here and no content is downloaded.
                            // The hash is recomputed because the bump changes the files. For
                            // example, market 1.3 against local 1.2 on an unmodified "self" skill
                            // sets the local version to 1.3 and the status to published.
                            BumpLocalSkillVersion(skill.Slug, marketVersion);
                            sync.Hash = SkillSyncStore.ComputeHash(skill.Slug);
                            changed = true;
                            DebugLog($"Published skill version synced: {skill.Slug} -> v{marketVersion}");
                        }
                        if (changed)
                        {
                            SkillSyncStore.Set(skill.Slug, sync);
                            updated++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    DebugLog($"Market sync failed {skill.Slug}: {ex.Message}");
                }
            }
            // The page is asked to reload its list only after some record changed. The script call
            // is not awaited.
            if (updated > 0)
            {
                try { _window?.RunScriptAsync("window.clerk && window.clerk.refreshLocalSkills && window.clerk.refreshLocalSkills()"); }
                catch { }
            }
            // The count is of record writes rather than of distinct skills, so a remapped skill
            // that is then refreshed adds 2.
            return updated;
        }

        // ==================== 技能抽屉：保存录制槽 ====================

        public async Task UploadRecordAsync(string category)
        {
            try
            {
                // The slug is read before the login check, but it is only used after that check
                // passes.
                var slug = _recorder.SavedSlug;
                if (_tokenService == null)
                {
                    _window?.RunScriptAsync("window.clerk && window.clerk.onRecordUploaded && window.clerk.onRecordUploaded('', " + JsStr("未登录") + ")");
                    return;
                }
                // A blank category falls back to the default category, and any other category is
                // trimmed.
                var cat = string.IsNullOrWhiteSpace(category) ? "其他" : category.Trim();
                // The page callback takes two strings. When the server responded or the skill was
                // published directly, `publishErr` goes in the first slot with the second empty;
                // otherwise it goes in the second slot with the first empty.
                var (responded, publishErr, directPublished, _) = await UploadSkillAsync(slug, cat, false);
                if (responded || directPublished)
                    _window?.RunScriptAsync("window.clerk && window.clerk.onRecordUploaded && window.clerk.onRecordUploaded(" + JsStr(publishErr) + ", '')");
                else
                    _window?.RunScriptAsync("window.clerk && window.clerk.onRecordUploaded && window.clerk.onRecordUploaded('', " + JsStr(publishErr) + ")");
            }
            catch (Exception ex)
            {
                // Any exception is logged in full, and its message is passed to the page in the
                // second slot.
                DebugLog("UploadRecord failed: " + ex);
                _window?.RunScriptAsync("window.clerk && window.clerk.onRecordUploaded && window.clerk.onRecordUploaded('', " + JsStr(ex.Message) + ")");
            }
        }
    }
}
