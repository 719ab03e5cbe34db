/*
 * Manages the chat composer's attachments, opening of files and links, and the record-then-analyze
 * skill flow, and asks a language model how to route each chat message. Attachments live in a
 * per-session list from UploadsFor. Every change is serialized to JSON and pushed to the matching
 * chat surface's script bridge. Recording starts through the recorder, then StopRecordAsync runs a
 * frame analysis followed by a streamed text analysis under a cancellable token, falling back to a
 * rendered analysis when nothing usable comes back. The two routing methods send one short model
 * call each, on a tight timeout, and turn its one-line reply into an intent or route, returning
 * null on any failure.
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
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Windows;
using Microsoft.Win32;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    public async Task UploadFileAsync(string sessionId = null)
    {
        // Resolve the session's list before showing the dialog, so files picked here go to the
        // same list that PushUploads later reads for that session.
        var list = UploadsFor(sessionId);
        var dlg = new OpenFileDialog
        {
            Title = "Select files to upload",
            Multiselect = true,
            Filter = "支持的文件|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.txt;*.md;*.csv;*.json;*.log;*.xml;*.yaml;*.yml;*.ini;*.toml;*.cfg;*.conf;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.pdf;*.html;*.htm;*.js;*.ts;*.jsx;*.tsx;*.css;*.cs;*.py;*.java;*.c;*.cpp;*.h;*.hpp;*.go;*.rs;*.php;*.rb;*.sh;*.sql;*.zip;*.rar;*.7z|所有文件|*.*"
        };
        // A cancelled dialog or an empty selection leaves the list untouched and pushes nothing.
        if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;
        foreach (var f in dlg.FileNames)
        {
            var name = Path.GetFileName(f);
            // 先按扩展名拒掉不允许的类型（.exe/.dll/脚本等），再按大小拒
            if (!IsUploadExtensionAllowed(name))
            { NotifyToast($"已跳过「{name}」：不支持的文件类型", "error"); continue; }
            // If the file length can't be read, size stays 0 and the file passes the size check.
            long size = 0;
            try { size = new FileInfo(f).Length; } catch { }
            // Each rejected file only raises a toast and is skipped, so the rest of a multi-select
            // batch is still added. For example, with a 20 MB limit a 25 MB file gets the toast
            // and the loop moves on.
            if (size > MaxUploadBytes)
            { NotifyToast($"已跳过「{name}」：超过 {MaxUploadBytes / (1024 * 1024)}MB 大小限制", "error"); continue; }
            list.Add(new UploadedFile { Name = name, Path = f });
        }
        // Push once after the loop, so the surface gets a single update with the whole batch.
        PushUploads(sessionId);
    }

    private void PushUploads(string sessionId = null)
    {
        // A session with a popout window receives the update there; otherwise the main window
        // does. Nothing is sent if neither exists.
        var surface = PopoutFor(sessionId) ?? (IChatSurface)_window;
        if (surface == null) return;
        // Path 作为 tag 携带给 JS；isImage 标记供附件 chip 渲染缩略图
        var arr = JsonSerializer.Serialize(UploadsFor(sessionId).Select(f => new { name = f.Name, path = f.Path ?? "", isImage = IsImageFile(f.Path ?? f.Name) }).ToList());
        // Each guard in the script makes the call a no-op until the page has defined
        // window.clerk.setUploads.
        surface.RunScriptAsync($"window.clerk && window.clerk.setUploads && window.clerk.setUploads({arr})");
    }

    /// <summary>
    /// The check uses only the extension, and a null path becomes an empty string. Whether it
    /// matches depends on how ImageUploadExt compares case.
    /// </summary>
    internal static bool IsImageFile(string path)
        => ImageUploadExt.Contains(Path.GetExtension(path ?? ""));

    /// <summary>芯片双击：图片直接打开查看；非图片下载到 Downloads。</summary>
    public void OpenUploadItem(int index, string sessionId = null) => _ = OpenUploadItemAsync(index, sessionId);

    private async Task OpenUploadItemAsync(int index, string sessionId = null)
    {
        var list = UploadsFor(sessionId);
        // An out-of-range index, for example a stale click after a removal, resolves to null and
        // the call does nothing.
        var f = index >= 0 && index < list.Count ? list[index] : null;
        if (f == null) return;
        var raw = (f.Path ?? "").Trim();
        // An attachment whose backing file has since been deleted only raises a toast. Nothing is
        // removed from the list.
        if (string.IsNullOrEmpty(raw) || !File.Exists(raw))
        {
            NotifyToast($"「{f.Name}」已不存在或已被清理", "error");
            return;
        }
        if (IsImageFile(raw))
        {
            // Images go through OpenFileAsync, which hands them to the shell's default viewer.
            // Everything else is copied into Downloads instead.
            try { await OpenFileAsync(raw); }
            catch (Exception ex) { DebugLog("open upload failed: " + ex.Message); NotifyToast("打开失败：" + ex.Message, "error"); }
        }
        else DownloadUploadToDownloads(raw, f.Name);
    }

    /// <summary>非图片附件：复制到当前系统用户的 Downloads 目录（重名自动加序号），成功后弹出可点击提示。</summary>
    private void DownloadUploadToDownloads(string srcPath, string name)
    {
        try
        {
            // The target is the Downloads folder under the user profile. CreateDirectory makes it
            // if it is missing and does nothing if it exists.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(dir);
            // The display name is preferred over the source file's name, so a pasted image keeps
            // its generated name. Any directory part of the name is stripped.
            var fileName = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(srcPath) : Path.GetFileName(name);
            var target = BuildDownloadPath(dir, fileName);
            // overwrite is false as a second guard: BuildDownloadPath already picked a free name,
            // and if a file appears there in the meantime, Copy throws into the catch below.
            File.Copy(srcPath, target, overwrite: false);
            // The action tag "reveal:" plus the target path is handed to the toast, which offers
            // to show the file in its folder.
            NotifyToast($"已下载到：{target}", "success", "打开所在文件夹", "reveal:" + target);
        }
        catch (Exception ex)
        {
            DebugLog("download upload failed: " + ex.Message);
            NotifyToast("下载失败：" + ex.Message, "error");
        }
    }

    /// <summary>组合下载目标路径：去掉路径部分；空文件名回退 attachment；目标已存在则加 (2)(3)… 序号。</summary>
    internal static string BuildDownloadPath(string dir, string fileName)
    {
        // Taking only the file-name part keeps a name such as "..\x.txt" from leaving dir.
        var name = Path.GetFileName((fileName ?? "").Trim());
        var stem = Path.GetFileNameWithoutExtension(name);
        if (string.IsNullOrWhiteSpace(stem)) stem = "attachment";
        stem = SanitizeShareFileName(stem);
        var ext = Path.GetExtension(name);
        // The extension includes its dot. Anything over 12 characters is dropped, so
        // "a.verylongextension" is saved as just "a".
        if (ext.Length > 12) ext = ""; // 过长的扩展名直接丢弃
        var target = Path.Combine(dir, stem + ext);
        // Numbering starts at 2 and counts up until a free name is found. With report.pdf and
        // "report (2).pdf" both present, the result is "report (3).pdf".
        for (var i = 2; File.Exists(target); i++)
            target = Path.Combine(dir, $"{stem} ({i}){ext}");
        return target;
    }

    public void RemoveUpload(int index, string sessionId = null)
    {
        var list = UploadsFor(sessionId);
        // An out-of-range index leaves the list unchanged, and no update is pushed.
        if (index < 0 || index >= list.Count) return;
        var removed = list[index];
        list.RemoveAt(index);
        // 若处于反馈撰写中，把它从反馈附件列表里摘掉（提交时就不会带上它）
        if ((string.IsNullOrEmpty(sessionId) || string.Equals(sessionId, _sessionId, StringComparison.Ordinal)) &&
            _feedbackComposeActive && !string.IsNullOrEmpty(removed.Path))
        {
            // Paths are compared ignoring case, which removes every feedback entry that points at
            // the same file.
            _feedbackAttachments.RemoveAll(f => string.Equals(f.Path, removed.Path, StringComparison.OrdinalIgnoreCase));
            if (string.Equals(removed.Path, _feedbackShotPath, StringComparison.OrdinalIgnoreCase))
            {
                _feedbackShotPath = "";
                // Only the feedback screenshot file is deleted from disk. Other removed
                // attachments keep their files. Errors while deleting are swallowed.
                try { if (File.Exists(removed.Path)) File.Delete(removed.Path); } catch { }
            }
        }
        PushUploads(sessionId);
    }

    public async Task AddPastedImageAsync(string mime, string base64, string sessionId = null)
    {
        try
        {
            // Empty input, invalid base64 or zero decoded bytes all return without creating a file
            // or changing the list.
            if (string.IsNullOrEmpty(base64)) return;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(base64); } catch { return; }
            if (bytes.Length == 0) return;

            var ext = ExtFromMime(mime);
            var dir = Path.Combine(ClerkServices.AppPaths.RootDir, "temp", "clipboard");
            Directory.CreateDirectory(dir);
            // The timestamp plus a GUID in "N" form keeps names unique even when two pastes arrive
            // in the same second.
            var name = $"paste-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}{ext}";
            var path = Path.Combine(dir, name);
            // The disk write runs on the thread pool. The list update and the push are then
            // marshalled to the UI dispatcher, because both touch UI-owned state.
            await Task.Run(() => File.WriteAllBytes(path, bytes));

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UploadsFor(sessionId).Add(new UploadedFile { Name = name, Path = path });
                PushUploads(sessionId);
            });
        }
        catch { }
    }

    private static string ExtFromMime(string mime)
    {
        // The MIME type is matched ignoring case. "image/jpg" is accepted as an alias of
        // "image/jpeg", and unknown or null types fall back to ".png".
        switch ((mime ?? "").ToLowerInvariant())
        {
            case "image/png": return ".png";
            case "image/jpeg":
            case "image/jpg": return ".jpg";
            case "image/gif": return ".gif";
            case "image/webp": return ".webp";
            case "image/bmp": return ".bmp";
            default: return ".png";
        }
    }

    public async Task OpenFileAsync(string rawPath)
    {
        var p = rawPath?.Trim() ?? "";
        // Paths copied from chat text often come wrapped in straight, curly or backtick quotes.
        // All of these are trimmed from both ends.
        p = p.Trim('"', '\'', '`', '“', '”', '‘', '’');
        if (string.IsNullOrEmpty(p)) return;

        if (p.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.TryCreate(p, UriKind.Absolute, out var uri) && uri.IsFile)
                p = uri.LocalPath;
            else
                p = p.Substring("file:".Length).TrimStart('/').Replace('/', '\\');
        }
        else if (p.IndexOf('%') >= 0)
        {
            // Percent-escapes appear only in non-URI input here, so "my%20doc.txt" becomes "my
            // doc.txt". A decode failure keeps the string as it was.
            try { p = Uri.UnescapeDataString(p); } catch { }
        }

        if (string.IsNullOrEmpty(p)) return;
        // Strips a trailing ":line" or ":line:column" suffix, so "src/App.cs:42:7" becomes
        // "src/App.cs". A drive letter such as "C:" has no digits after the colon and is kept.
        p = System.Text.RegularExpressions.Regex.Replace(p, @"(?::\d+){1,2}$", "");
        if (string.IsNullOrEmpty(p)) return;
        var path = p.Replace('/', '\\');

        string fullPath;
        try
        {
            // Relative paths are resolved against the workspace when one is set, and against the
            // process's current directory otherwise.
            var basePath = string.IsNullOrEmpty(_workspacePath)
                ? Environment.CurrentDirectory
                : _workspacePath;
            fullPath = Path.IsPathRooted(path)
                ? Path.GetFullPath(path)
                : Path.GetFullPath(Path.Combine(basePath, path));
        }
        catch
        {
            // If resolving fails, for example on illegal characters, the unresolved path is still
            // probed below.
            fullPath = path;
        }

        if (Directory.Exists(fullPath))
        {
            TryOpen(fullPath);
            return;
        }
        if (File.Exists(fullPath))
        {
            TryOpen(fullPath);
            return;
        }
        // When neither a directory nor a file exists at the path, its existing parent folder is
        // opened instead, so the user lands close to where the path points.
        var parent = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
        {
            TryOpen(parent);
            return;
        }

        // The error message shows the cleaned-up input p, not the resolved full path.
        _window?.RunScriptAsync("addMsg('error'," + JsStr("无法打开文件：" + p) + ")");
    }

    private static void TryOpen(string target)
    {
        // UseShellExecute hands the path to the shell, which opens files in their associated app
        // and folders in the file browser. Failures are only logged.
        try { Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }); }
        catch (Exception ex) { DebugLog("OpenFile failed: " + ex.Message); }
    }

    public void OpenExternal(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // Only absolute http and https URLs are passed to the shell. Any other scheme, or a
        // relative URL, is logged and ignored.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            DebugLog("OpenExternal ignored non-web url: " + url);
            return;
        }
        try { Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }); }
        catch (Exception ex) { DebugLog("OpenExternal failed: " + ex.Message); }
    }

    public void StartRecord(string name)
    {
        try
        {
            // A second start while recording is already under way does nothing.
            if (_recorder.IsRecording) return;
            _recorder.StartRecording(name);
            // The state is pushed before the main window is minimized, so the page shows recording
            // by the time it is restored.
            PushRecordState();
            MinimizeMainWindow();
            ShowRecordBar();
        }
        catch (Exception ex)
        {
            DebugLog("StartRecord failed: " + ex);
            _window?.RunScriptAsync("addMsg('error'," + JsStr("录制启动失败：" + ex.Message) + ")");
        }
    }

    public async Task StopRecordAsync()
    {
        // Stopping only works from the recording state. After this the recorder holds the captured
        // bundle, and the UI switches from the record bar to the analysis panel.
        if (!_recorder.IsRecording) return;
        var bundle = _recorder.StopRecording();
        HideRecordBar();
        RestoreMainWindow();

        // A new token source is made for each analysis, and CancelAnalyze cancels through this
        // field. That call may come in while the awaits below are pending.
        _recordCts = new CancellationTokenSource();
        var ct = _recordCts.Token;

        ShowAnalyzing();
        // The progress figures 25, 45 and 65 are fixed stages, not measured fractions of the work.
        SetAnalyzeProgress(25, "正在整理录制的事件…");

        await Task.Delay(200);
        var stepCount = bundle?.Steps.Count ?? 0;
        SetAnalyzeProgress(45, stepCount > 0 ? $"已切分 {stepCount} 个步骤" : "未检测到明显步骤");

        var llm = BuildLlm();
        SetAnalyzeProgress(65, "模型分析中…");

        Analysis analysis;
        try
        {
            // The frame analysis runs first, and its notes stream into the analysis panel. Its
            // brief is then passed to the text analysis.
            var visualBrief = await AnalyzeFramesAsync(
                BuildVisionLlm(),
                note => _window?.RunScriptAsync("window.clerk && window.clerk.appendAnalyze && window.clerk.appendAnalyze(" + JsStr(note) + ")"),
                ct);

            var rawOutput = new System.Text.StringBuilder();
            // Each streamed delta is both kept in rawOutput for the log and sent to the page as it
            // arrives.
            analysis = await _recorder.AnalyzeStreamAsync(
                llm,
                delta =>
                {
                    rawOutput.Append(delta);
                    _window?.RunScriptAsync("window.clerk && window.clerk.appendAnalyze && window.clerk.appendAnalyze(" + JsStr(delta) + ")");
                },
                visualBrief,
                ct);

            DebugLog("LLM 原始输出: " + rawOutput);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the recorder is reset to idle here, because the analysis was cut
            // short mid-stream.
            _recorder.ResetToIdle();
            CloseAnalyzing();
            PushRecordState();
            return;
        }

        // The token may be cancelled after the analysis has already returned. Here only the panel
        // is closed, since CancelAnalyze has already reset the recorder.
        if (ct.IsCancellationRequested)
        {
            CloseAnalyzing();
            PushRecordState();
            return;
        }

        // A null analysis, or one with no steps, is replaced by a fallback built from the recorded
        // bundle. Any recorder error is then put in its intent so the user sees why.
        var usedFallback = analysis == null || analysis.Steps.Count == 0;
        if (usedFallback)
        {
            analysis = SkillMdRenderer.BuildFallbackAnalysis(bundle);
            if (!string.IsNullOrEmpty(_recorder.LastError))
            {
                DebugLog("Skill 分析失败: " + _recorder.LastError);
                analysis.Intent = "（分析失败：" + _recorder.LastError + "，请手动补充）";
            }
        }

        // Missing fields fill in down a chain: the title gets a default, the name copies the
        // title, and the description copies the intent.
        if (string.IsNullOrWhiteSpace(analysis.Title)) analysis.Title = "录制的技能";
        if (string.IsNullOrWhiteSpace(analysis.Name)) analysis.Name = analysis.Title;
        if (string.IsNullOrWhiteSpace(analysis.Description)) analysis.Description = analysis.Intent;

        PushRecordState();
        ShowAnalysisResult(analysis, usedFallback);
    }

    public void CancelAnalyze()
    {
        // Cancelling the token makes a pending StopRecordAsync exit through its cancellation
        // paths. The reset and UI updates here also run when no analysis is under way.
        _recordCts?.Cancel();
        _recorder.ResetToIdle();
        CloseAnalyzing();
        PushRecordState();
    }

    private void CloseAnalyzing()
    {
        _window?.RunScriptAsync("window.clerk && window.clerk.closeAnalyzing && window.clerk.closeAnalyzing()");
    }

    public void SaveRecord(string name, string md)
    {
        try
        {
            // The recorder returns the folder it saved into. The page receives that folder, or an
            // empty folder plus the error message on failure.
            var folder = _recorder.Save(name, md);
            _window?.RunScriptAsync("window.clerk && window.clerk.onRecordSaved && window.clerk.onRecordSaved(" + JsStr(folder) + ")");
            // After a save, a skill sync is started tagged "record-save". The false argument is
            // passed through as shown.
            TriggerUserSkillSync("record-save", false);
        }
        catch (Exception ex)
        {
            DebugLog("SaveRecord failed: " + ex);
            _window?.RunScriptAsync("window.clerk && window.clerk.onRecordSaved && window.clerk.onRecordSaved('', " + JsStr(ex.Message) + ")");
        }
    }

    public void CancelRecord()
    {
        // Unlike StopRecordAsync, this throws away the capture and does not start any analysis.
        if (!_recorder.IsRecording) return;
        _recorder.CancelRecording();
        HideRecordBar();
        RestoreMainWindow();
        PushRecordState();
    }

    private void PushRecordState()
    {
        // The update is skipped until the web view is ready, so early calls are simply lost rather
        // than queued.
        if (_window == null || !_window.WebViewReady) return;
        var recording = _recorder.IsRecording ? "true" : "false";
        var analyzing = _recorder.State == RecorderState.Analyzing ? "true" : "false";
        _window.RunScriptAsync($"window.clerk && window.clerk.setRecording && window.clerk.setRecording({recording},{analyzing})");
    }

    private ILlmCompletion BuildLlm()
    {
        var m = _selectedModel;
        // Prefer the selected model if it is enabled and has both a provider and an id. Otherwise
        // use the first enabled model in Models. Null means no usable model, and callers must
        // handle that.
        if (m != null && !m.Disabled && !string.IsNullOrEmpty(m.ProviderId) && !string.IsNullOrEmpty(m.Id))
            return new LlmCompletionService(m.ProviderId, m.Id);
        var first = Models.FirstOrDefault(x => !x.Disabled);
        if (first != null && !string.IsNullOrEmpty(first.ProviderId) && !string.IsNullOrEmpty(first.Id))
            return new LlmCompletionService(first.ProviderId, first.Id);
        return null;
    }

    /// <summary>
    /// 即时回：轻量 LLM 判意图。ANSWER:→直接给出答复；WORK:→交给后台去跑。
    /// 失败/超时返回 null。
    /// </summary>
    private async Task<ConciergeInstantReply> GenerateInstantReplyAsync(string userText)
    {
        try
        {
            // 优先走轻量档模型；不可用时落回当前选中模型。
            var llm = BuildLightLlm() ?? BuildLlm();
            if (llm == null) return null;
            var sys = "你是用户电脑上的「Clerk 助理」，可通过工具在指定工作目录里干活。判断用户这条消息并只输出一行：\n" +
                      "- 若只是打招呼、闲聊、感谢、确认，或一句话就能直接答完的简单问题 → 输出 ANSWER: <直接给出最终答复，≤60字，口语化，可带表情>。\n" +
                      "- 若需要查看/改动文件、执行命令、联网查资料等与某个工作目录相关的活，或需要较长时间处理 → 输出 WORK: <一句≤15字的确认，如\"好的，我这就去办\">。\n" +
                      "不要输出其它内容，不要解释。";
            var prompt = "用户消息：" + userText;
            // The three-second timeout and the 96-token cap keep the quick reply cheap. A timeout
            // throws into the catch, so the caller gets null.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var raw = (await llm.CompleteAsync(sys, prompt, 96, cts.Token))?.Trim();
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Line breaks are flattened to spaces before the prefix check, so a reply split over
            // lines still parses. The prefix match ignores case.
            raw = raw.Replace("\r", " ").Replace("\n", " ").Trim();
            if (raw.StartsWith("ANSWER:", StringComparison.OrdinalIgnoreCase))
                return new ConciergeInstantReply(ConciergeIntent.Answer, CleanInstant(raw.Substring("ANSWER:".Length), 200));
            if (raw.StartsWith("WORK:", StringComparison.OrdinalIgnoreCase))
                return new ConciergeInstantReply(ConciergeIntent.Work, CleanInstant(raw.Substring("WORK:".Length), 40));
            // LLM 乱答了契约之外的东西：视为 work，给一句兜底确认
            return new ConciergeInstantReply(ConciergeIntent.Work, "收到，我这就去办");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 统一路由：一次轻量 LLM 调用同时判这条消息的【工作目录 scope】+【intent】+【话题】。
    /// 失败/超时返回 null。
    /// </summary>
    private async Task<ConciergeRouteResult> GenerateRouteAsync(ConciergeRouteInput input)
    {
        try
        {
            // 优先走轻量档模型；不可用时落回当前选中模型。
            var llm = BuildLightLlm() ?? BuildLlm();
            if (llm == null) return null;

            var wsSb = new StringBuilder();
            // Only the first 20 workspaces are listed, each with its folder name as a short alias
            // when that differs from the full path. For example, "D:\Work\clerk\" is listed with
            // the alias "clerk".
            foreach (var w in input.Workspaces.Take(20))
            {
                var shortName = "";
                try { shortName = Path.GetFileName(w.TrimEnd('\\', '/')); } catch { shortName = w; }
                var aliasSuffix = string.IsNullOrEmpty(shortName) || string.Equals(shortName, w, StringComparison.OrdinalIgnoreCase) ? "" : "（简称：" + shortName + "）";
                wsSb.AppendLine("- " + w + aliasSuffix);
            }
            var wsDirs = wsSb.Length > 0 ? wsSb.ToString() : "(无)\n";

            var topicSb = new StringBuilder();
            // Recent topics are capped at 20 too. Each line shows the project's folder name, the
            // label (or a default), its age in minutes and the topicId the model must echo back.
            foreach (var t in input.Topics.Take(20))
            {
                string ptag = "";
                try { ptag = Path.GetFileName((t.Project ?? "").TrimEnd('\\', '/')); } catch { ptag = t.Project ?? ""; }
                if (string.IsNullOrEmpty(ptag)) ptag = t.Project ?? "";
                var label = string.IsNullOrWhiteSpace(t.Label) ? "(默认话题)" : t.Label;
                topicSb.AppendLine($"- 项目「{ptag}」话题「{label}」 最近 {t.MinutesAgo} 分钟前 (topicId={t.TopicId})");
            }
            var topicLines = topicSb.Length > 0 ? topicSb.ToString() : "(无)\n";

            var sys = "你是 Clerk 助理的消息路由器。根据用户消息，只输出一行 JSON（不要解释、不要代码块）：\n" +
                "{\"scope\":\"<工作目录完整路径 或 general>\",\"topicId\":\"<沿用已有话题的 topicId 或留空>\",\"topicLabel\":\"<新话题的≤8字短标签 或留空>\",\"intent\":\"answer|work\",\"continue\":true|false,\"ambiguous\":true|false,\"candidates\":[\"路径\"],\"text\":\"...\"}\n" +
                "可选工作目录（scope 取其中之一完整路径；都与本消息无关时用 general）：\n" + wsDirs +
                "当前 scope：" + (string.IsNullOrEmpty(input.ActiveScope) ? "(无)" : input.ActiveScope) + "\n" +
                "最近的话题（用户是在接着某件事做时，topicId 填它；是全新的一件事时，改用 topicLabel 起一个新标签）：\n" + topicLines +
                "规则：\n" +
                "- 默认延续上一件事：只有\"明确出现新的目录名/项目名\"，或\"明确是另一件不相干的新事\"时，才不要延续。\n" +
                "- scope：用户明确指定/提到某个工作目录时（含简称，如 \"3D\" 指 \"3D Objects\"、\"clerk\" 指含 clerk 的目录），按简称/关键字匹配到候选目录的完整路径；没有明确目录线索时，scope 留空或填 general（不要瞎猜成当前目录）。\n" +
                "- continue：承接上一条、且本条没有引入新的目录/项目/对象 → true；明确换了目录/项目/对象 → false。\n" +
                "- 话题：明确在继续上面某件事 → 填其 topicId；明确是同一项目下的一件新事 → 填 topicLabel；只是顺着说、不确定 → 都留空。\n" +
                "- 纯寒暄/感谢/一句能直接答完的简单问题 → intent=answer，并在 text 给出 ≤60 字的最终答复。\n" +
                "- 需要读/改文件、执行命令、联网查资料、长时间分析、发布部署等 → intent=work，text 给 ≤15 字回执（如\"好的，我这就去办\"）。\n" +
                "- 消息明显同时涉及多个工作目录且无法判断 → ambiguous=true，并在 candidates 里列出涉及的目录路径。";

            var prompt = "用户消息：" + input.Text + (input.HasAttachments ? "\n（用户还附带了文件/图片）" : "");
            // Routing gets five seconds and 500 tokens, more than the instant reply, because it
            // must return a whole JSON object.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var raw = (await llm.CompleteAsync(sys, prompt, 500, cts.Token))?.Trim();
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // 从输出里截出 JSON（模型偶尔会多裹一层文字/代码块）
            var start = raw.IndexOf('{');
            // The JSON is cut from the first '{' to the last '}', so text or code fences around it
            // are ignored. If no such pair exists, the result is null.
            var end = raw.LastIndexOf('}');
            if (start < 0 || end <= start) return null;
            // A non-object JSON value returns null. A scope, topicId or text that is not a string
            // makes GetValue throw, and the outer catch then returns null.
            if (!(JsonNode.Parse(raw.Substring(start, end - start + 1)) is JsonObject obj)) return null;

            // scope
            var scopeStr = (obj["scope"]?.GetValue<string>()?.Trim()) ?? "";
            // 话题：沿用已有 topicId 或新建标签
            string topicId = (obj["topicId"]?.GetValue<string>()?.Trim());
            string newLabel = (obj["topicLabel"]?.GetValue<string>()?.Trim());
            // A missing or unrecognised intent counts as work. Only "answer", in any case, selects
            // Answer.
            var intent = ((obj["intent"]?.GetValue<string>()?.Trim()?.ToLowerInvariant() ?? "work") == "answer")
                ? ConciergeIntent.Answer : ConciergeIntent.Work;
            var continues = false;
            // The continue and ambiguous flags each have their own try, so a value of the wrong
            // type just leaves them false instead of failing the route.
            try { continues = obj["continue"]?.GetValue<bool>() ?? false; } catch { }
            var ambiguous = false;
            try { ambiguous = obj["ambiguous"]?.GetValue<bool>() ?? false; } catch { }
            // The reply limit is 300 characters for an answer and 40 for a work acknowledgement.
            var reply = CleanInstant(obj["text"]?.GetValue<string>() ?? "", intent == ConciergeIntent.Answer ? 300 : 40);

            List<string> candidates = null;
            if (obj["candidates"] is JsonArray arr)
            {
                candidates = new List<string>();
                // Null and blank candidates are dropped. Any non-string entry throws and fails the
                // whole route.
                foreach (var c in arr) { var candidate = c?.GetValue<string>(); if (!string.IsNullOrWhiteSpace(candidate)) candidates.Add(candidate); }
            }

            string scope;
            // "general" is kept as a sentinel and a blank scope becomes null. A path is matched
            // against the known workspaces ignoring case and trailing slashes, and their own
            // spelling is returned.
            if (string.Equals(scopeStr, "general", StringComparison.OrdinalIgnoreCase))
                scope = "general";
            else if (string.IsNullOrWhiteSpace(scopeStr))
                scope = null;
            else
            {
                // 归一大小写：优先按候选列表里的权威拼写返回
                var hit = input.Workspaces.FirstOrDefault(w => string.Equals(w.TrimEnd('\\', '/'), scopeStr.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(hit)) scope = hit;
                else scope = Directory.Exists(scopeStr) ? scopeStr : null;
            }

            // Ambiguity counts only when at least two candidates are listed. With one or none, the
            // route is treated as clear.
            if (ambiguous && (candidates == null || candidates.Count < 2)) ambiguous = false;
            if (string.IsNullOrEmpty(topicId)) topicId = null;
            if (string.IsNullOrEmpty(newLabel)) newLabel = null;
            else if (newLabel.Length > 12) newLabel = newLabel.Substring(0, 12);

            if (intent == ConciergeIntent.Answer && string.IsNullOrWhiteSpace(reply))
                return new ConciergeRouteResult(scope, topicId, newLabel, ConciergeIntent.Work, "收到，我这就去办", continues, ambiguous, candidates);
            return new ConciergeRouteResult(scope, topicId, newLabel, intent, reply, continues, ambiguous, candidates);
        }
        catch
        {
            return null;
        }
    }

    private static string CleanInstant(string s, int max)
    {
        // Straight and curly double and single quotes are stripped from both ends, so "\"Sure!\""
        // becomes Sure!.
        s = (s ?? "").Trim().Trim('"', '\'', '“', '”');
        // A blank result is replaced with a short default acknowledgement, so the returned text is
        // never empty. It is then cut to max characters.
        if (string.IsNullOrWhiteSpace(s)) s = "收到";
        if (s.Length > max) s = s.Substring(0, max);
        return s;
    }

    /// <summary>
    /// 轻量档 flash 模型：沿用当前（或首个可用）模型的服务商，模型固定为 deepseek-flash；
    /// 没有可用服务商时返回 null。
    /// </summary>
    private ILlmCompletion BuildLightLlm()
    {
        // The selected model's provider is used whether or not that model is disabled. Only when
        // it has none does the first enabled model's provider apply. The model id itself is always
        // the fixed light-model id.
        var provider = _selectedModel?.ProviderId;
        if (string.IsNullOrEmpty(provider))
            provider = Models.FirstOrDefault(x => !x.Disabled)?.ProviderId;
        if (string.IsNullOrEmpty(provider)) return null;
        return new LlmCompletionService(provider, "deepseek-flash");
    }
}
