/*
 * Installs marketplace skills, turns server-drafted skills into local ones, renders daily
 * recommendations and drafts as guided messages, and reacts to rejected token refreshes. Direct
 * installs (MarketDownloadAsync) and queued installs (QueueMarketInstall feeding
 * TryProcessPendingSkillInstallsAsync) follow the same steps: resolve a real display name, slugify
 * it, apply the managed-slug and same-source checks, download, extract, verify SKILL.md, record
 * the source, then trigger a user skill sync. The queue is shared under a lock, and a one-slot
 * gate lets only one drain loop run at a time. Every server call builds a fresh SkillApiService
 * from the current token service, and each call returns early when that service is null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using WinForms = System.Windows.Forms;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private static string SkillServiceBaseUrl => SiteUrl;

    // ===== 技能市场 / 安装（含通知面板深链安装）=====
    public async Task<List<string>> GetMarketCategoriesAsync()
    {
        // Both a missing login and any failure give an empty list, so callers cannot tell "no
        // categories" from an error.
        if (_tokenService is null) return new List<string>();
        try { return await new SkillApiService(_tokenService, SkillServiceBaseUrl).GetMarketCategoriesAsync(); }
        catch { return new List<string>(); }
    }

    public async Task<MarketSkillDetail?> GetMarketDetailAsync(string id)
    {
        if (_tokenService is null) return null;
        // The item info and the package file list are fetched one after the other. Any failure in
        // either gives null, so a half-filled detail is never returned.
        try
        {
            var api = new SkillApiService(_tokenService, SkillServiceBaseUrl);
            var info = await api.GetMarketItemAsync(id);
            var pkg = await api.GetMarketPackageDetailAsync(id);
            return new MarketSkillDetail { Info = info, Files = pkg.Files };
        }
        catch { return null; }
    }

    public async Task<(bool ok, string message)> MarketDownloadAsync(string id, string name)
    {
        try
        {
            if (_tokenService is null) return (false, "未登录");
            var api = new SkillApiService(_tokenService, SkillServiceBaseUrl);
            MarketSkillItem? item = null;
            // Metadata is optional. Without it, the category and version recorded later stay null
            // and the name cannot be replaced.
            try { item = await api.GetMarketItemAsync(id); } catch { /* 拿不到详情也继续用 name/id */ }

            // 深链 / Markdown 链接文本经常是「安装」「安装技能」等泛名，不能当成技能名，
            // 否则 slug 会退化成公共前缀仅 3 个字母的 inst（例如 pandoc-file-conversion 秒变 inst）。
            if (IsGenericSkillLinkName(name) && !string.IsNullOrWhiteSpace(item?.Name))
                name = item!.Name;

            // Example: a deep link with name "安装" and item name "pandoc-file-conversion" gives
            // slug Slugify("pandoc-file-conversion"). If the item lookup failed too, the slug
            // comes from the id and no source name is recorded.
            bool hasRealName = !IsGenericSkillLinkName(name);
            var slug = MarketSlugify(hasRealName ? name : id);
            // 服务端保留前缀空间（__app / __bundle / __system / __policy）——与账号无关的受管 skill
            if (ConfigService.IsManagedSkillSlug(slug))
            {
                // This permission check runs before the existence checks, so an account without
                // the task feature is refused even when the managed skill is already on disk.
                if (ConfigService.CanUseTask != true)
                    return (false, "当前账号未开通任务功能");
            }

            // An existing folder counts as success and nothing is downloaded, so a re-install
            // never overwrites local files.
            if (SkillLocalStore.Exists(slug))
                return (true, $"已安装到本地：{slug}");

            // 技能 ID 比展示名稳定：即便之前同一技能被装成另一个文件夹名，也直接认作同一来源技能。
            var sameSourceSlug = SkillSyncStore.FindSlugBySourceSkillId(id);
            if (sameSourceSlug != null)
                return (true, $"已安装到本地：{sameSourceSlug}");

            // From here on, a failure in download, extract, SKILL.md check or marking lands in the
            // catch blocks below and becomes a (false, message) result.
            var bytes = await api.DownloadMarketSkillAsync(id);
            SkillLocalStore.ExtractSkill(bytes, slug);
            // If SKILL.md is missing, this throws after deleting the folder. The skill is then
            // never recorded in the sync store.
            EnsureExtractedSkill(slug);
            SkillSyncStore.MarkMarket(slug, id, null, displayName: hasRealName ? name : null, policyMode: null,
                category: item?.Category, version: item?.Version);
            // The sync runs only after the sync store has the market source, so the new skill is
            // known with its id.
            TriggerUserSkillSync("market-install");
            return (true, $"已安装到本地：{slug}");
        }
        catch (SkillPackageMissingException)
        {
            return (false, "该技能包在服务端缺失，暂时无法下载；请稍后重试或联系管理员。");
        }
        catch (Exception ex)
        {
            return (false, "安装失败：" + ex.Message);
        }
    }

    /// <summary>
    /// All market slugs go through the same local-store rule, so the same name always maps to the
    /// same folder.
    /// </summary>
    private static string MarketSlugify(string name) => SkillLocalStore.Slugify(name);

    /// <summary>服务端偶发 skills.zip 里缺少 SKILL.md；解压出空目录会导致 skill_listSkills 漏列。</summary>
    private static void EnsureExtractedSkill(string slug)
    {
        // A folder without SKILL.md is treated as a failed install, even if other files were
        // extracted.
        var file = Path.Combine(SkillLocalStore.SkillsRoot, slug, "SKILL.md");
        if (File.Exists(file)) return;
        // A failed delete is swallowed so the exception below still reports the incomplete
        // package.
        try { SkillLocalStore.Delete(slug); } catch { /* ignore */ }
        throw new InvalidOperationException("技能包内容不完整（缺少 SKILL.md），已回滚");
    }

    /// <summary>深链 / 链接里的「安装」「安装技能」等不是真实技能名，禁止用来生成目录名。</summary>
    private static bool IsGenericSkillLinkName(string? name)
    {
        // Null, empty and whitespace-only names count as generic, so a caller always falls back to
        // a market name or the id.
        var n = (name ?? "").Trim();
        if (n.Length == 0) return true;
        // The Chinese labels match exactly. The English ones ignore case, so "Install Skill"
        // matches, but "install  skill" with two spaces does not.
        return n.Equals("安装", StringComparison.Ordinal)
            || n.Equals("安装技能", StringComparison.Ordinal)
            || n.Equals("install", StringComparison.OrdinalIgnoreCase)
            || n.Equals("install skill", StringComparison.OrdinalIgnoreCase);
    }

    // 排队安装 skill：openPanel=true 时（一键安装并打开）装完后把技能面板切到「本地」tab。
    public void QueueMarketInstall(string id, string name, bool openPanel,
        int? policyMode = null)
    {
        // An empty id is dropped silently and starts no processing.
        if (string.IsNullOrEmpty(id)) return;
        lock (_pendingSkillInstalls)
        {
            // Entries are merged by id: OpenPanel is OR-ed, and a blank name or null policy never
            // overwrites earlier values.
            var existing = _pendingSkillInstalls.FirstOrDefault(p => p.Id == id);
            if (existing != null)
            {
                existing.OpenPanel |= openPanel;
                if (!string.IsNullOrWhiteSpace(name)) existing.Name = name;
                if (policyMode != null) existing.PolicyMode = policyMode;
            }
            else _pendingSkillInstalls.Add(new PendingSkillInstall
            {
                Id = id,
                Name = name ?? "",
                OpenPanel = openPanel,
                PolicyMode = policyMode,
            });
        }

        // Every queue call tries to start a drain. The gate turns overlapping tries into no-ops
        // while a drain is active.
        TryProcessPendingSkillInstallsAsync();
    }

    public void QueueMarketInstalls(IEnumerable<(string id, string name)> skills, bool openPanel)
    {
        // Every item takes the default null policy mode and starts its own processing attempt,
        // which the gate collapses into one.
        if (skills == null) return;
        foreach (var (id, name) in skills)
            QueueMarketInstall(id, name, openPanel);
    }

    private async Task TryProcessPendingSkillInstallsAsync()
    {
        // Until the skill step is done, items stay queued. They are processed only when a later
        // call comes after the flag is set.
        if (!_skillStepDone || _tokenService is null) return;
        // A zero timeout means a caller never waits. If another drain holds the gate, this call
        // returns and leaves its items to that drain's loop.
        if (!await _skillInstallGate.WaitAsync(0)) return;
        var openPanel = false;
        var installedNames = new List<string>();
        var failedNames = new List<string>();
        try
        {
            // The loop keeps taking snapshots until the queue is empty, so items queued during a
            // batch's downloads are handled in the same run.
            while (true)
            {
                List<PendingSkillInstall> pending;
                lock (_pendingSkillInstalls)
                {
                    if (_pendingSkillInstalls.Count == 0) break;
                    // Copying and clearing under the lock lets the network work below run without
                    // the lock, so new queue calls are never blocked by it.
                    pending = new List<PendingSkillInstall>(_pendingSkillInstalls);
                    _pendingSkillInstalls.Clear();
                }

                foreach (var p in pending)
                {
                    // A panel request from any item in any batch opens the panel once, at the end.
                    openPanel |= p.OpenPanel;
                    // The id is the label for failure messages raised before the name is resolved.
                    var label = string.IsNullOrWhiteSpace(p.Name) ? p.Id : p.Name;
                    try
                    {
                        var api = new SkillApiService(_tokenService, SkillServiceBaseUrl);
                        MarketSkillItem? marketItem = null;
                        // Missing metadata is not fatal. Category and version are then recorded as
                        // null.
                        try { marketItem = await api.GetMarketItemAsync(p.Id); } catch { /* 拿不到元数据也继续用 name/id */ }
                        var displayName = (p.Name ?? "").Trim();
                        // 深链 name 常是 JS fallback「安装」→ 用市场名并规范 slug，避免生成 inst 等碎片目录
                        if (IsGenericSkillLinkName(displayName) && !string.IsNullOrWhiteSpace(marketItem?.Name))
                            displayName = marketItem!.Name!;
                        // 根目录名：真实展示名优先；没有真实名时才退化到安装项估算的 slug。
                        bool hasRealName = !IsGenericSkillLinkName(displayName);
                        // After this, log and tray messages show the resolved name, or the id when
                        // no real name exists.
                        label = hasRealName ? displayName : p.Id; // 日志处仍可读
                        // As in MarketDownloadAsync, an existing folder is never overwritten; the
                        // same-source lookup below also prevents a second install.
                        var slug = MarketSlugify(hasRealName ? displayName : p.Id);
                        // 服务端保留前缀空间（__app / __bundle / __system / __policy）
                        if (ConfigService.IsManagedSkillSlug(slug) && ConfigService.CanUseTask != true)
                        {
                            // A skipped item is counted as neither installed nor failed, so it
                            // produces no tray message.
                            DebugLog($"Skip task skill install (no permission): {slug}");
                            continue;
                        }
                        if (SkillLocalStore.Exists(slug))
                        {
                            DebugLog($"Market install skipped (folder exists): {slug}");
                            continue;
                        }
                        var sameSourceSlug = SkillSyncStore.FindSlugBySourceSkillId(p.Id);
                        if (sameSourceSlug != null)
                        {
                            DebugLog($"Market install skipped (already installed as {sameSourceSlug}): {p.Id}");
                            // Matching on the source skill id catches earlier installs that ended
                            // up under a different folder name.
                            continue;
                        }
                        var bytes = await api.DownloadMarketSkillAsync(p.Id);
                        SkillLocalStore.ExtractSkill(bytes, slug);
                        EnsureExtractedSkill(slug);
                        // The queued policy mode is recorded here; the direct download path always
                        // records null.
                        SkillSyncStore.MarkMarket(slug, p.Id, null, displayName: hasRealName ? displayName : null,
                            policyMode: p.PolicyMode, category: marketItem?.Category, version: marketItem?.Version);
                        installedNames.Add(label);
                        DebugLog($"Market install done: {slug}");
                        // Runs after each success with the growing list, so the page always gets
                        // every name installed so far in this run.
                        ShowLoadingSkills(installedNames);
                    }
                    catch (Exception ex)
                    {
                        DebugLog($"Market install failed: {ex}");
                        // One item's failure is recorded and the loop goes on with the rest of the
                        // batch.
                        failedNames.Add($"{label}：{ex.Message}");
                    }
                }
            }

            // A single sync covers the whole run, however many skills were installed.
            if (installedNames.Count > 0)
                TriggerUserSkillSync("market-install");

            // Failures win: if any item failed, only the failure balloon shows. A success balloon
            // shows only when a panel was requested.
            if (failedNames.Count > 0)
                NotifyTray("Skill 安装失败", string.Join("；", failedNames));
            else if (openPanel && installedNames.Count > 0)
                NotifyTray(
                    "Skill 安装完成",
                    installedNames.Count == 1
                        ? installedNames[0]
                        : $"已安装 {installedNames.Count} 个 Skill");

            // The panel opens whenever it was requested, even if every install failed.
            if (openPanel && _window != null)
            {
                try
                {
                    await _window.RunScriptAsync(
                        "window.clerk && window.clerk.openSkillPanel && window.clerk.openSkillPanel('local')");
                    DebugLog("Market install: skill panel opened (local tab)");
                }
                catch { /* ignore */ }
            }
        }
        finally
        {
            // Released in finally so an exception cannot leave the gate held and stop all later
            // drains.
            _skillInstallGate.Release();
        }
    }

    private void ShowLoadingSkills(List<string> names)
    {
        if (_window == null || names == null || names.Count == 0) return;
        try
        {
            // JSON serialization makes the names a valid script array literal, with quotes and
            // backslashes escaped.
            var jsonArr = System.Text.Json.JsonSerializer.Serialize(names);
            // Fire-and-forget: script errors after dispatch are not awaited here.
            _ = _window.RunScriptAsync($"window.clerk && window.clerk.setLoadingSkills && window.clerk.setLoadingSkills({jsonArr})");
        }
        catch { }
    }

    private static void NotifyTray(string title, string text)
    {
        // A missing tray icon or a balloon error is ignored, so notifications never break the
        // calling flow.
        try { TrayIcon.Current?.ShowBalloon(title, text); }
        catch { /* ignore */ }
    }

    /// <summary>
    /// 主窗口设置的气泡处理器；未设置时退回系统托盘气泡。
    /// </summary>
    public static Action<string, string, Action?>? MessageBalloonHandler { get; set; }

    /// <summary>消息气泡通知：有处理器时交给处理器（带点击回调），否则走托盘气泡。</summary>
    private static void NotifyMessageBalloon(string title, string text, Action? onClick)
    {
        // 处理器抛异常时退回托盘气泡。
        var handler = MessageBalloonHandler;
        // With no handler registered, the click callback is lost, because tray balloons take none.
        if (handler is null)
        {
            NotifyTray(title, text);
            return;
        }
        try { handler(title, text, onClick); }
        catch { NotifyTray(title, text); }
    }

    private static async Task NotifyBalloonAfterDelayAsync(string title, string text, Action? onClick, TimeSpan delay)
    {
        // A cancelled or failed delay skips the notification entirely.
        try { await Task.Delay(delay).ConfigureAwait(false); }
        catch { return; }
        try
        {
            // After ConfigureAwait(false), the code may resume off the UI thread, so it checks
            // access and goes through the dispatcher when needed.
            var disp = Application.Current?.Dispatcher;
            if (disp is null || disp.CheckAccess())
            {
                // Without a click action, the tray balloon is used even when a message handler is
                // set.
                if (onClick != null) NotifyMessageBalloon(title, text, onClick);
                else NotifyTray(title, text);
                return;
            }
            await disp.InvokeAsync(() =>
            {
                if (onClick != null) NotifyMessageBalloon(title, text, onClick);
                else NotifyTray(title, text);
            });
        }
        catch { }
    }

    /// <summary>打开消息空间并载入对应 persona 的消息会话。</summary>
    public void OpenPersonaMessage(string kind)
    {
        _ = OpenPersonaMessageAsync(kind);
    }

    private async Task OpenPersonaMessageAsync(string kind)
    {
        try
        {
            // The message space is opened first, so the history loads into a visible view. With no
            // stored session for the kind, only the space opens.
            await OpenMessageSpaceAsync("instant");
            var sid = ConfigService.GetMessageSession(kind);
            if (!string.IsNullOrEmpty(sid))
                LoadSessionHistory(sid);
        }
        catch (Exception ex)
        {
            DebugLog($"[Message] open persona from balloon failed: {ex.Message}");
        }
    }


    // 保证「技能大师」会话出现在消息列表：拉取服务端的技能推荐与本地技能草案，
    // 仅在状态为 New 时插入引导消息，并标记为已查看。
    private async Task EnsureSkillMasterShownAsync()
    {
        try
        {
            if (_tokenService is null) return;
            // Recommendation and draft run in order. A failure in the first is logged by the catch
            // below and skips the draft.
            await RenderSkillRecommendationFromServerAsync(markViewed: true, onlyIfNew: true);
            await RenderSkillDraftFromServerAsync(markViewed: true, onlyIfNew: true);
        }
        catch (Exception ex)
        {
            DebugLog($"[SkillMaster] ensure shown failed: {ex.Message}");
        }
    }

    private async Task RenderSkillRecommendationFromServerAsync(bool markViewed, bool onlyIfNew = false)
    {
        if (_tokenService is null) return;
        var api = new SkillApiService(_tokenService, SkillServiceBaseUrl);
        var rec = await api.GetSkillRecommendationAsync(7);
        if (rec == null) return;
        // With onlyIfNew set, a recommendation already viewed or acted on renders nothing.
        if (onlyIfNew && !string.Equals(rec.Status, "New", StringComparison.OrdinalIgnoreCase)) return;

        var content = BuildSkillRecommendationDirective(rec);
        await AppendMessageEventAsync(MsgKindSkillReview, PersonaTitle(MsgKindSkillReview), content);

        // Only a New recommendation is marked viewed. Without onlyIfNew, older ones are shown
        // again but not re-marked.
        if (markViewed && string.Equals(rec.Status, "New", StringComparison.OrdinalIgnoreCase))
        {
            try { await api.ActSkillRecommendationAsync(rec.Id, "viewed"); }
            catch { /* 静默失败，下次再试 */ }
        }
    }

    private static string BuildSkillRecommendationDirective(SkillRecommendation rec)
    {
        var sb = new StringBuilder();
        // The text is an instruction to the assistant to show the Markdown unchanged, so the
        // install links reach the user intact.
        sb.AppendLine($"【系统提示】技能大师每日技能推荐（{rec.Date}）。");
        sb.AppendLine("请把下面这段推荐**原样**展示给用户（保持 Markdown，不要增删或改写链接），不要执行其它操作：");
        sb.AppendLine();
        sb.AppendLine("### 技能大师 · 为你推荐");
        if (!string.IsNullOrWhiteSpace(rec.Text))
        {
            sb.AppendLine(rec.Text.Trim());
            sb.AppendLine();
        }
        // n counts every item, so numbering follows list order whichever branch writes the line.
        var n = 0;
        foreach (var it in rec.Items ?? new List<SkillRecommendationItem>())
        {
            n++;
            var nameOf = string.IsNullOrWhiteSpace(it.Name) ? "(未命名)" : it.Name;
            var reasonSuffix = string.IsNullOrWhiteSpace(it.Reason) ? "" : $"：{it.Reason.Trim()}";
            // Items already created locally get no link. Items with a SkillId get an install deep
            // link. All other items are listed plain.
            if (string.Equals(it.Kind, "local-skill", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine($"- {n}. **{nameOf}**（已在本地创建）{reasonSuffix}");
            }
            else if (!string.IsNullOrWhiteSpace(it.SkillId))
            {
                // The display name is escaped into the query, so spaces and symbols survive. An
                // unnamed item carries "(未命名)" as its link name.
                sb.AppendLine($"- {n}. **{nameOf}**{reasonSuffix} — [安装](clerk://install-skill/{it.SkillId}?name={Uri.EscapeDataString(nameOf)})");
            }
            else
            {
                sb.AppendLine($"- {n}. **{nameOf}**{reasonSuffix}");
            }
        }
        // An empty or null item list still produces a section with a placeholder line.
        if (n == 0) sb.AppendLine("- （本次暂无推荐）");
        sb.AppendLine();
        sb.AppendLine("> 点击「安装」即可装到本机；也可以直接回复「安装 名称」让我帮你装。");
        sb.AppendLine();
        sb.AppendLine("如果用户接下来要求安装某个技能，直接调用 MCP 工具 skill_install（id=对应技能的 SkillId）完成安装并简短确认；不要执行其它操作。");
        return sb.ToString();
    }

    private async Task RenderSkillDraftFromServerAsync(bool markViewed, bool onlyIfNew = false)
    {
        if (_tokenService is null) return;
        var api = new SkillApiService(_tokenService, SkillServiceBaseUrl);
        var list = await api.GetSkillDraftsAsync(days: 30);
        // The newest draft is chosen by Date, with GeneratedAt breaking ties. Only that one is
        // ever rendered.
        var draft = list.OrderByDescending(x => x.Date).ThenByDescending(x => x.GeneratedAt).FirstOrDefault();
        if (draft == null) return;
        if (onlyIfNew && !string.Equals(draft.Status, "New", StringComparison.OrdinalIgnoreCase)) return;
        // The shown-id set is checked after the status filter, so a skipped non-New draft is not
        // recorded. A draft already shown by this instance is never appended twice or marked
        // again.
        if (!_shownSkillDraftIds.Add(draft.Id)) return;

        var content = BuildSkillDraftDirective(draft);
        await AppendMessageEventAsync(MsgKindSkillReview, PersonaTitle(MsgKindSkillReview), content);

        if (markViewed && string.Equals(draft.Status, "New", StringComparison.OrdinalIgnoreCase))
        {
            try { await api.ActSkillDraftAsync(draft.Id, "viewed"); }
            catch { /* 静默失败，下次再试 */ }
        }
    }

    private static string BuildSkillDraftDirective(SkillDraftListItem draft)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"【系统提示】技能大师为你沉淀了一个本地技能草案（{draft.Date}）。");
        sb.AppendLine("请把下面这段**原样**展示给用户（保持 Markdown，不要增删或改写链接），不要执行其它操作：");
        sb.AppendLine();
        sb.AppendLine("### 技能大师 · 本地技能草案");
        sb.AppendLine($"- **名称**：{draft.Name}");
        if (!string.IsNullOrWhiteSpace(draft.Description))
            sb.AppendLine($"- **用途**：{draft.Description}");
        if (!string.IsNullOrWhiteSpace(draft.Reason))
            sb.AppendLine($"- **依据**：{draft.Reason}");
        sb.AppendLine();
        // All three links carry the draft id. Create, view and dismiss are resolved by id, not by
        // name.
        sb.AppendLine($"[创建到本地](clerk://create-local-skill/{draft.Id}) · [查看草案](clerk://view-local-skill/{draft.Id}) · [忽略](clerk://dismiss-local-skill/{draft.Id})");
        sb.AppendLine();
        sb.AppendLine("> 这是「技能大师」根据你近期工作沉淀的草案，只有点击「创建到本地」才会写入本机；不会上传市场，也不影响个人技能云。");
        return sb.ToString();
    }

    // ===== 技能大师「本地技能草案」=====
    public async Task<List<SkillDraftListItem>> ListSkillDraftsAsync()
    {
        if (_tokenService is null) return new List<SkillDraftListItem>();
        try
        {
            var api = new SkillApiService(_tokenService, SkillServiceBaseUrl);
            // Uses the same ordering as rendering, so the first entry is the draft that would be
            // shown.
            return (await api.GetSkillDraftsAsync(days: 30))
                .OrderByDescending(x => x.Date).ThenByDescending(x => x.GeneratedAt).ToList();
        }
        catch (Exception ex)
        {
            DebugLog($"ListSkillDrafts failed: {ex.Message}");
            return new List<SkillDraftListItem>();
        }
    }

    public async Task<SkillDraftDetail?> GetSkillDraftDetailAsync(string id)
    {
        if (_tokenService is null) return null;
        try { return await new SkillApiService(_tokenService, SkillServiceBaseUrl).GetSkillDraftAsync(id); }
        catch (Exception ex) { DebugLog($"GetSkillDraftDetail failed: {ex.Message}"); return null; }
    }

    public async Task<(bool ok, string message, string markdown)> GetSkillDraftMarkdownAsync(string id)
    {
        if (_tokenService is null) return (false, "未登录", "");
        try
        {
            var detail = await new SkillApiService(_tokenService, SkillServiceBaseUrl).GetSkillDraftAsync(id);
            if (detail == null) return (false, "未找到该技能草案", "");
            // A null body gives success with empty Markdown, not an error.
            return (true, "", detail.SkillMd ?? "");
        }
        catch (Exception ex) { return (false, "读取草案失败：" + ex.Message, ""); }
    }

    public async Task<(bool ok, string message)> CreateLocalSkillFromDraftAsync(string id)
    {
        if (_tokenService is null) return (false, "未登录");
        if (string.IsNullOrWhiteSpace(id)) return (false, "草案 Id 为空");
        try
        {
            var api = new SkillApiService(_tokenService, SkillServiceBaseUrl);
            var detail = await api.GetSkillDraftAsync(id);
            if (detail == null) return (false, "未找到该技能草案");
            // Creation is purely local. The draft is marked installed only after it succeeds, and
            // a failed mark does not undo the skill.
            var (ok, message) = InstallSkillDraftLocal(detail);
            if (!ok) return (false, message);
            try { await api.ActSkillDraftAsync(id, "installed"); } catch { /* 标记失败不影响本地创建结果 */ }
            try
            {
                // Opens the local tab so the new skill is visible. Script errors are ignored
                // because the skill already exists.
                if (_window != null)
                    await _window.RunScriptAsync("window.clerk && window.clerk.openSkillPanel && window.clerk.openSkillPanel('local')");
            }
            catch { }
            return (true, message);
        }
        catch (Exception ex) { return (false, "创建失败：" + ex.Message); }
    }

    public static (bool ok, string message) InstallSkillDraftLocal(SkillDraftDetail draft)
    {
        if (draft == null) return (false, "未找到该技能草案");
        if (string.IsNullOrWhiteSpace(draft.SkillMd)) return (false, "草案正文为空");
        // The name is read through the SkillDraftListItem type, and the same name is used for the
        // slug and the sync record.
        var draftName = ((SkillDraftListItem)draft).Name;
        var slug = SkillLocalStore.Slugify(draftName);
        if (string.IsNullOrWhiteSpace(slug)) return (false, "无法从技能名称生成目录名");
        // These checks run in order, and any one refuses the draft: managed prefix, then
        // policy-enforced slug, then an existing folder. An existing skill is never overwritten.
        if (ConfigService.IsManagedSkillSlug(slug)) return (false, "该名称与受管技能冲突，请让技能大师换一个名称");
        if (SkillSyncStore.IsPolicyEnforced(slug)) return (false, "该名称与管理员强制下发的技能冲突，请让技能大师换一个名称");
        if (SkillLocalStore.Exists(slug)) return (false, $"本地已存在同名技能「{slug}」，请先删除或让技能大师换一个名称");

        SkillLocalStore.SaveSkillMd(slug, draft.SkillMd);
        // Recorded as local, with no market id, so it is kept apart from market installs.
        SkillSyncStore.MarkLocal(slug, draftName);
        return (true, $"已创建本地技能「{draftName}」（{slug}），仅保存在本机。");
    }

    public async Task<(bool ok, string message)> DismissSkillDraftAsync(string id)
    {
        if (_tokenService is null) return (false, "未登录");
        try
        {
            // Only the server state changes; nothing local is touched.
            await new SkillApiService(_tokenService, SkillServiceBaseUrl).ActSkillDraftAsync(id, "dismissed");
            return (true, "已忽略该技能草案。");
        }
        catch (Exception ex) { return (false, "忽略失败：" + ex.Message); }
    }

    /// <summary>从分享卡片/气泡点「查看会话」：拉接收列表找到分享者，打开 1:1 聊天窗口。</summary>
    public void OpenShareConversation(string shareId)
    {
        _ = OpenShareConversationAsync(shareId);
    }

    private async Task OpenShareConversationAsync(string shareId)
    {
        try
        {
            if (string.IsNullOrEmpty(shareId)) return;
            var shares = await GetReceivedSharesAsync();
            var target = shares.FirstOrDefault(x => x.Id == shareId);
            // If the share is not found or has no sender, the user still lands in the message
            // space instead of nothing happening.
            if (target == null || string.IsNullOrEmpty(target.FromUserId))
            {
                await OpenMessageSpaceAsync("instant");
                return;
            }
            StartImChat(target.FromUserId);
        }
        catch (Exception ex)
        {
            DebugLog($"[Message] open share conversation failed: {ex.Message}");
        }
    }

    private TokenService HookTokenService(TokenService service)
    {
        // Returns the same instance, so construction and subscription can be chained in one
        // expression.
        service.RefreshRejected += OnRefreshRejected;
        // The guide reads its cloud copy through the current sign-in.
        GuideDocService.Initialize(service, SiteUrl);
        return service;
    }

    // 令牌服务被替换后：按新服务重绑 MCP 代理，并重启后台 worker。
    private void RebindAfterTokenSwap()
    {
        try
        {
            // The proxy rebind has its own catch, so its failure cannot stop the worker restart.
            try { _mcpProxy?.RebindTokenService(_tokenService); } catch { }
            // The worker is stopped before restarting, so it picks up the new token service.
            StopWorker();
            StartWorker();
            DebugLog("[Auth] token swapped: worker / mcp proxy rebound");
        }
        catch (Exception ex)
        {
            DebugLog($"[Auth] rebind after token swap failed: {ex.Message}");
        }
    }

    private void OnRefreshRejected()
    {
        // 正在登录 / 尚未就绪 / 已被抑制时不弹重登窗口。
        if (_reLoginPromptSuppressed || IsLoggingIn || !_isReady) return;
        var disp = Application.Current?.Dispatcher;
        // Without an application dispatcher, the prompt starts directly; otherwise it is
        // marshalled to the UI thread without waiting.
        if (disp is null) { _ = PromptReLoginAsync(); return; }
        _ = disp.InvokeAsync(() => PromptReLoginAsync());
    }
}
