/*
 * Builds a user message from a recorded session's rendered timeline and sends it, with a fixed
 * system prompt, to a language model through ILlmCompletion. It then turns the reply into an
 * Analysis. The blocking and streaming entry points share the same prompt and the same parser, so
 * both accept replies wrapped in markdown fences or surrounding prose. ParseAnalysis is static, so
 * a stored raw reply can be parsed again without a Describer instance.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cynevan.Clerk.Standard.ClerkClient.Models;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// First analysis pass: reconstruct the user's *intent* and an ordered list of *concrete steps*
/// from a recorded session, using the cheap OS signals (no screenshots in this stage).
/// </summary>
public class Describer
{
    /// <summary>
    /// The prompt fixes the reply's shape: one JSON object with name, description, title, intent,
    /// intentConfidence, intentRationale and a steps array whose items carry id, title, detail,
    /// apps, url and confidence. Renaming a key here only takes effect if the Analysis type and
    /// RecorderJson.Options map the new name when ParseAnalysis deserializes. The prompt also asks
    /// the model to strip instance values and to give each web step a generalized url.
    /// </summary>
    public const string SystemPrompt =
        "你是「会话描述器」。你根据一次录屏采集到的用户操作，重构出 (1) 用户的整体意图 和 (2) 有序的具体步骤列表。你的输出将用于生成 AI Agent 的 skill，所以要准确、具体、以采集到的信号为依据。\r\n\r\n" +
        "## 采集到的信号（主信号为低成本 OS 事件）\r\n" +
        "- 应用切换（哪个应用获得焦点）\r\n" +
        "- 窗口标题\r\n" +
        "- 浏览器 URL\r\n" +
        "- 剪贴板变化（复制文本的短预览）\r\n\r\n" +
        "本阶段不提供屏幕截图。时间是相对录制起点的秒数。\r\n\r\n" +
        "## 方法\r\n" +
        "1. 通读时间线，把握整体。\r\n" +
        "2. 根据 app + url + 剪贴板 推断整体意图。\r\n" +
        "3. 围绕意图筛选：剔除与任务无关的支线（但不确定就保留；登录、复制、打开文件等前置步骤算任务内）。\r\n" +
        "4. 输出结构化 JSON。\r\n\r\n" +
        "## 噪声\r\n" +
        "- 忽略录制器自身窗口（应用名 Clerk）的首末聚焦，它不是用户步骤。\r\n" +
        "- 忽略瞬时焦点抖动（亚秒激活）。\r\n" +
        "- URL 跟踪参数（utm_* / gclid）不构成不同页面。\r\n\r\n" +
        "## 泛化（重要）\r\n" +
        "这次录制只是一个示例，你要总结的是「可复用的通用操作流程」，不是这一次的具体操作：\r\n" +
        "- 不要把具体的单据编号、金额、人名、日期等具体实例值写进 name/title/intent。例如「查看 7091 号发票」应写成「查看发票详情」。\r\n" +
        "- 保留操作的类型与顺序（打开、登录、筛选、查看详情、提交），去掉具体的实例数据。\r\n" +
        "- name 用通用的动作短语（如「查看发票详情」「提交报销单」），不要含编号或具体名词。\r\n" +
        "- description 描述「何时/什么场景用」，而不是「针对哪一个具体对象」。\r\n\r\n" +
        "## 网址（url 必须保留）\r\n" +
        "每个步骤若涉及网页操作，请用该步骤最代表性的「主域 + 主要路径」填入该步骤的 `url` 字段：\r\n" +
        "- url 要泛化：去掉具体的 id/编号/token 等动态值，例如「登录示例门户」写 `https://work.portal.example/portal/{id}`，而不是带 AccessToken 或完整动态路径。\r\n" +
        "- 一个步骤只填该步骤访问的代表性网址；纯本地/桌面操作则 `url` 留空。\r\n" +
        "- 这样做是为了让生成的 skill 记录「访问了哪些网站」，能指导 Agent 重复该操作。\r\n\r\n" +
        "## 输出格式（严格只输出一个 JSON 对象，不要输出任何其它文字或 markdown 代码块）\r\n" +
        "{\r\n" +
        "  \"name\": \"技能名（英文短名，2-4 词，如 Save Teams Chat To Notes；用作 skill 目录名）\",\r\n" +
        "  \"description\": \"何时使用此技能的触发描述：做什么 + 触发情境/关键词，一句话，具体一些以免被低估触发\",\r\n" +
        "  \"title\": \"2-5 词短标题（任务名，不是意图的截断）\",\r\n" +
        "  \"intent\": \"一句话用户目标\",\r\n" +
        "  \"intentConfidence\": \"high|medium|low\",\r\n" +
        "  \"intentRationale\": \"1-2 句证据说明\",\r\n" +
        "  \"steps\": [\r\n" +
        "    { \"id\": \"s1\", \"title\": \"过去时、动词开头\", \"detail\": \"1-3 句说明发生了什么、为什么重要\", \"apps\": [\"Edge\"], \"url\": \"https://work.portal.example/portal/{id}\", \"confidence\": \"high\" }\r\n" +
        "  ]\r\n" +
        "}";

    /// <summary>
    /// The model client is the only state the class keeps; nothing is stored between calls.
    /// </summary>
    private readonly ILlmCompletion _llm;

    public Describer(ILlmCompletion llm)
    {
        _llm = llm;
    }

    /// <summary>Convenience: bundle + deterministic timeline + call the stage-1 LLM + parse.</summary>
    public async Task<Analysis?> DescribeAsync(
        RecorderBundle bundle,
        CancellationToken cancellationToken = default)
    {
        // This message is identical to the streaming variant's message whenever that variant gets
        // null or empty visionNotes.
        var userMessage = "以下是录屏会话的时间线：\n\n" + RecorderBundleBuilder.RenderDescription(bundle);
        var raw = await _llm.CompleteAsync(SystemPrompt, userMessage, cancellationToken);
        // A reply that cannot be parsed yields null instead of an exception, but exceptions from
        // the model call or from cancellation still propagate.
        return ParseAnalysis(raw);
    }

    /// <summary>Streaming variant of <see cref="DescribeAsync"/>: invokes <paramref name="onDelta"/>
    /// for each token as it generates, so the UI can show the JSON growing. <paramref name="visionNotes"/>
    /// (if provided) is appended as an additional section to the user message.</summary>
    public async Task<Analysis?> DescribeStreamAsync(
        RecorderBundle bundle,
        Action<string> onDelta,
        string? visionNotes = null,
        CancellationToken cancellationToken = default)
    {
        var userMessage =
            "以下是录屏会话的时间线：\n\n" + RecorderBundleBuilder.RenderDescription(bundle);
        // Empty notes are treated like null, so no empty vision heading is ever appended.
        if (!string.IsNullOrEmpty(visionNotes))
            userMessage += "\n\n## 屏幕截图分析（视觉模型）\n" + visionNotes;
        // onDelta is handed straight to the client for display. Only the returned string is
        // parsed, after the call completes, so partial deltas are never parsed on their own.
        var raw = await _llm.CompleteStreamAsync(SystemPrompt, userMessage, onDelta, cancellationToken);
        return ParseAnalysis(raw);
    }

    /// <summary>Extracts and deserializes the JSON object from a stage-1 response (tolerating
    /// markdown fences and surrounding prose). Returns null if it can't be parsed.</summary>
    public static Analysis? ParseAnalysis(string? raw)
    {
        // Null, empty or whitespace-only replies return null before any trimming or searching.
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var text = raw.Trim();
        // The code drops everything up to and including the first newline, which removes a
        // language tag such as json, and then cuts at the last fence. For example, a reply of
        // three backticks, json, newline, {"a":1}, newline, three backticks becomes {"a":1} plus a
        // newline before the brace search.
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            var firstNewline = text.IndexOf('\n');
            if (firstNewline >= 0) text = text.Substring(firstNewline + 1);
            var lastFence = text.LastIndexOf("```", StringComparison.Ordinal);
            if (lastFence >= 0) text = text.Substring(0, lastFence);
        }

        // The slice runs from the first opening brace to the last closing brace, so prose such as
        // "Here it is: {...} done" is dropped. Braces in prose outside the object would widen the
        // slice and make deserialization fail, which returns null.
        var first = text.IndexOf('{');
        var last = text.LastIndexOf('}');
        // The last <= first check also rejects a closing brace that appears before any opening
        // brace.
        if (first < 0 || last < 0 || last <= first) return null;

        var json = text.Substring(first, last - first + 1);
        try
        {
            return JsonSerializer.Deserialize<Analysis>(json, RecorderJson.Options);
        }
        catch 
        {
            return null; // let the caller fall back gracefully
        }
    }
}
