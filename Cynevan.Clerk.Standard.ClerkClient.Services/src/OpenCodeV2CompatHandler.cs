/*
 * Sits in the HttpClient handler chain and lets callers that use old-style paths and JSON shapes
 * talk to the newer server. SendAsync first answers or takes over a few calls itself: the tool-id
 * list, the provider list, and permission and question replies. Those issue their own requests
 * straight to the inner handler through base.SendAsync. Every other request gets its prompt or
 * create-session body rewritten, its path and query mapped by MapPath, and is forwarded;
 * RewriteResponseAsync then reshapes the JSON reply in place, keyed on the original path. No state
 * is kept between requests: everything comes from each request's URI, Authorization header and
 * body, and that header is copied onto every extra call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// Adapts v1 OpenCode API calls to the v2 server. The rest of the bridge still
/// speaks v1; this handler rewrites that one HTTP conversation to the v2 protocol —
/// path/envelope JSON translation only.
///
/// What it does, per request:
///  - paths:  /global/health -> /api/info;  /session/status -> /api/session/active;
///            /<id>/message -> /api/session/<id>/message (?order=asc);
///            /<id>/prompt_async -> /api/session/<id>/prompt;  /<id>/abort -> /interrupt;
///            /<id>/children -> /session?parentID=<id>;
///            /permission/{permId}/reply -> /api/session/<sid>/permission/<permId>/reply
///                                          (v1 has only permId, v2 also needs sid — reconstruct);
///            /question/{formId}/{answer|reject} -> /api/session/<sid>/form/<formId>/reply|DELETE
///  - request body: prompt_async's {parts:[{text}]} -> v2's {text}
///  - responses: GET /session{,/status}, list envelopes, create_session; in v2 the
///            "directory" field lives at location.directory (v1 had top-level), so it's
///            lifted back to a top-level field for the bridge's existing session handling.
/// </summary>
internal sealed class OpenCodeV2CompatHandler : DelegatingHandler
{
    /// <summary>
    /// Every forwarded or extra call goes through base.SendAsync to this inner handler, so those
    /// calls never pass through this handler's own rewriting again.
    /// </summary>
    public OpenCodeV2CompatHandler(HttpMessageHandler inner) : base(inner) { }

    /// <summary>True when the server binary sits in a version-named folder whose major version is 2 or higher.</summary>
    public static bool IsV2ServerPath(string serverPath)
    {
        // The version comes from the name of the folder that holds the binary. For a path ending
        // in ".../2.1.0/server.exe", GetDirectoryName gives ".../2.1.0", GetFileName gives
        // "2.1.0", and that parses to Major 2, giving true. A folder named "bin" does not parse,
        // and a null path is first turned into "".
        try
        {
            if (Version.TryParse(Path.GetFileName(Path.GetDirectoryName(serverPath ?? "") ?? ""), out var version))
                return version.Major >= 2;
        }
        catch { }
        // Reached when the folder name is not a version or when any path call throws, since the
        // catch swallows the exception.
        return false;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The original URI is kept because RequestUri is replaced further down, and both the v1
        // path and the authority are still needed after that.
        var original = req.RequestUri!;
        var path = original.AbsolutePath;
        // Uri.Query keeps its leading "?" (or is "" when there is no query); MapPath and
        // QueryParam both expect that form.
        var query = original.Query;

        // Endpoints with no clean v2 equivalent — answer locally so the bridge's
        // best-effort calls don't 404 and abort real flows.
        if (path == "/experimental/tool/ids")
            return JsonResponse("{\"tools\":[]}");
        // /provider — v2 lists providers and models separately; rebuild v1 {all[{id,name,models{id->info}}],default,connected}.
        if (path == "/provider" && req.Method == HttpMethod.Get)
            return await BuildProviderV1Async(req, ct).ConfigureAwait(false);
        // Reply to a pending tool-permission request.
        //   v1: POST /permission/{permId}/reply            body {decision|reply}
        //   v2: POST /api/session/{sid}/permission/{permId}/reply   body {decision}
        // The bridge only knows permId; reconstruct sid via GET /api/permission/request.
        if (req.Method == HttpMethod.Post && path.StartsWith("/permission/", StringComparison.Ordinal)
            && path.EndsWith("/reply", StringComparison.Ordinal))
            return await ReplyPermissionAsync(req, path, ct).ConfigureAwait(false);
        // Interactive prompts — bridge only has formId:
        //   answer: POST /question/{formId}/answer   body {answers:[...], metadata}
        //   reject: POST /question/{formId}/reject   body {}
        //   v2: POST   /api/session/{sid}/form/{formId}/reply   body {answer}
        //       DELETE /api/session/{sid}/form/{formId}
        // Form answer is an object keyed by the form's field keys (v1 was a flat array).
        if (req.Method == HttpMethod.Post && path.StartsWith("/question/", StringComparison.Ordinal))
            return await ReplyQuestionAsync(req, path, ct).ConfigureAwait(false);

        // This must run before RequestUri is replaced: RewritePromptAsync takes the session id
        // from the still-v1 path "/session/{id}/...", which it can no longer match once the path
        // starts with /api. Any model or agent POSTs it makes are awaited, so they reach the
        // server before the prompt does.
        if (path.EndsWith("/prompt_async", StringComparison.OrdinalIgnoreCase)
            && req.Method == HttpMethod.Post)
            await RewritePromptAsync(req, ct).ConfigureAwait(false);

        // Only an exact POST /session gets a new body, and that body replaces anything the caller
        // sent. The directory comes from the query string, which MapPath still forwards unchanged.
        if (path == "/session" && req.Method == HttpMethod.Post)
            RewriteCreateSession(req, query);

        // Example: "/session/abc/message" with an empty query maps to "/api/session/abc/message"
        // with "?order=asc".
        var (newPath, newQuery) = MapPath(path, query);
        // GetLeftPart(UriPartial.Authority) keeps the scheme, host and port. The mapped path and
        // query are appended to it, and any fragment is dropped.
        req.RequestUri = new Uri(original.GetLeftPart(UriPartial.Authority) + newPath + newQuery);

        // Only requests not handled above reach this forward; the handled ones return their own
        // responses without it.
        var resp = await base.SendAsync(req, ct).ConfigureAwait(false);
        // The v1 path is passed, not the mapped one, because every branch in RewriteResponseAsync
        // is keyed on v1 paths. The rewrite swaps the content on this same response object.
        await RewriteResponseAsync(path, resp, ct).ConfigureAwait(false);
        return resp;
    }

    /// <summary>v1 → v2 path/query mapping.</summary>
    private static (string path, string query) MapPath(string v1Path, string v1Query)
    {
        // Exact paths are checked first, then suffixes, then the generic /session prefix. This
        // order is why "/session/x/abort" reaches the interrupt branch instead of just getting an
        // /api prefix. The health query is dropped.
        if (v1Path == "/global/health")
            return ("/api/info", "");
        if (v1Path == "/session/status")
            return ("/api/session/active", v1Query);
        if (v1Path == "/provider")
            return ("/api/provider", v1Query);
        if (v1Path == "/event")
            return ("/api/event", v1Query);

        // Example: "/session/abc/prompt_async" becomes "/api/session/abc/prompt", and the v1 query
        // is dropped.
        if (v1Path.EndsWith("/prompt_async", StringComparison.Ordinal))
            return ("/api" + v1Path.Substring(0, v1Path.Length - "/prompt_async".Length) + "/prompt", "");
        // Example: "/session/abc/abort" becomes "/api/session/abc/interrupt", and the query is
        // kept.
        if (v1Path.EndsWith("/abort", StringComparison.Ordinal))
            return ("/api" + v1Path.Substring(0, v1Path.Length - "/abort".Length) + "/interrupt", v1Query);
        if (v1Path.EndsWith("/children", StringComparison.Ordinal))
        {
            // Example: for "/session/abc/children" (length 21) the id starts at 9 and has length
            // 21 − 9 − 9 = 3, which gives "abc".
            var id = v1Path.Substring("/session/".Length, v1Path.Length - "/session/".Length - "/children".Length);
            // Children are fetched as a session list filtered by parent, and any v1 query is
            // replaced by this one.
            return ("/api/session", "?parentID=" + Uri.EscapeDataString(id));
        }

        // All other /session calls, including POST /session, message listings and single-session
        // GETs, only gain the /api prefix.
        if (v1Path == "/session" || v1Path.StartsWith("/session/", StringComparison.Ordinal))
        {
            var q = v1Query;
            // Prefix /api; ask oldest-first for transcripts.
            if (v1Path.EndsWith("/message", StringComparison.Ordinal) && q.IndexOf("order=", StringComparison.Ordinal) < 0)
                q += (q.Length > 0 ? "&" : "?") + "order=asc";
            return ("/api" + v1Path, q);
        }

        // Any path not matched above, such as /experimental paths other than tool ids, is
        // forwarded unchanged.
        return (v1Path, v1Query);
    }

    /// <summary>
    /// Maps the v2 wire JSON into the shapes the existing (v1-native) bridge code
    /// expects. Only for successful JSON responses; event streams are untouched.
    /// </summary>
    private async Task RewriteResponseAsync(string v1Path, HttpResponseMessage resp, CancellationToken ct)
    {
        // Error responses pass through untouched, so callers see the server's own status and body.
        if (!resp.IsSuccessStatusCode)
            return;

        // Event streams are never read here, because reading one to the end would wait until the
        // server closes it. This is what leaves /event unbuffered.
        var mediaType = resp.Content.Headers.ContentType?.MediaType;
        if (mediaType is not null && mediaType.IndexOf("text/event-stream", StringComparison.OrdinalIgnoreCase) >= 0)
            return;

        // ReadAsStringAsync buffers the content, so when no branch below rewrites it, the caller
        // can still read the original body.
        var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonNode? node;
        try { node = JsonNode.Parse(raw); } catch { return; }
        if (node is null)
            return;

        // Stays null when no branch matches or when a branch finds a shape it does not expect; the
        // buffered original content is then kept.
        JsonNode? rewritten = null;

        // The info body from /api/info is returned as the server sent it.
        if (v1Path == "/global/health")
            return;
        // The active-session reply loses its data envelope when it has one. Otherwise the whole
        // body is kept as it is.
        if (v1Path == "/session/status")
            rewritten = Unwrap(node, preserveIfNoData: true) ?? new JsonObject();
        else if (v1Path.StartsWith("/session/", StringComparison.Ordinal)
                 && v1Path.EndsWith("/message", StringComparison.Ordinal))
        {
            // v2: {data:[{type:"user"|"assistant"|"system", text, content:[…]}]}
            // v1: {info:{role, time, finish, modelID, providerID, error?}, parts:[{type,text}]}
            var data = AsDataArray(node);
            // When the body is neither a bare array nor a {data:[...]} envelope, the message
            // response is left unchanged.
            if (data is not null)
            {
                // Each v2 message becomes one {info, parts} pair in the same order; the request
                // already asked for oldest first.
                var arr = new JsonArray();
                foreach (var m in data)
                    arr.Add(ToV1Message(m!));
                // The v1 caller gets a bare JSON array, without a data envelope.
                rewritten = arr;
            }
        }
        else if (v1Path.EndsWith("/children", StringComparison.Ordinal))
        {
            var data = AsDataArray(node);
            // Falls back to an empty array, so this path always answers with an array when the
            // status is a success.
            rewritten = data ?? new JsonArray();
        }
        else if (v1Path == "/session")
        {
            // A data array is a session list and gets each entry lifted. A data object is the
            // create-session reply and is returned unwrapped.
            var data = (node as JsonObject)?["data"];
            if (data is JsonArray arr)
            {
                foreach (var s in arr)
                    LiftSession(s!);
                rewritten = arr;
            }
            else if (data is JsonObject obj)
            {
                LiftSession(obj);
                rewritten = obj;
            }
        }
        else if (v1Path.StartsWith("/session/", StringComparison.Ordinal))
        {
            // Single-session responses come as {data:{...}}; unwrap and lift "directory".
            var data = (node as JsonObject)?["data"];
            // Other single-session replies, such as the one for /abort, are rewritten only when
            // data is an object.
            if (data is JsonObject o)
            {
                LiftSession(o);
                rewritten = o;
            }
        }

        // The new content is always UTF-8 application/json, and its headers come from the new
        // StringContent.
        if (rewritten is not null)
            resp.Content = new StringContent(rewritten.ToJsonString(), Encoding.UTF8, "application/json");
    }

    /// <summary>v2 nests the working directory under location.directory; v1 had it top-level.</summary>
    private static void LiftSession(JsonNode s)
    {
        // Array entries that are not objects are skipped.
        if (s is not JsonObject o)
            return;
        // An existing top-level directory wins. For example, {location:{directory:"/work/app"}}
        // gains directory "/work/app", and location is kept as well.
        if (o["directory"] is null)
        {
            var loc = o["location"]?["directory"];
            if (loc is not null)
                o["directory"] = loc.DeepClone();
        }
    }

    /// <summary>
    /// POST /session in v2 takes {location?:{directory}}; the v1 call passes the directory
    /// in the query string, so the body is rebuilt from it.
    /// </summary>
    private static void RewriteCreateSession(HttpRequestMessage req, string query)
    {
        // Example: "?directory=%2Fwork%2Fapp" yields "/work/app", and the body becomes
        // {location:{directory:"/work/app"}}.
        var directory = QueryParam(query, "directory");
        var body = new JsonObject();
        if (!string.IsNullOrEmpty(directory))
            body["location"] = new JsonObject { ["directory"] = directory };
        // With no directory parameter the body is just {}, and location is left out.
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
    }

    private static string? QueryParam(string query, string name)
    {
        // The query may start with "?" or not. Names are compared without regard to case and the
        // first match wins. Parts with no "=" or an empty name are skipped, and a "+" in the value
        // stays a literal plus.
        if (string.IsNullOrEmpty(query)) return null;
        foreach (var part in (query.StartsWith("?", StringComparison.Ordinal) ? query.Substring(1) : query).Split('&'))
        {
            var eq = part.IndexOf('=');
            if (eq > 0 && string.Equals(part.Substring(0, eq), name, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(part.Substring(eq + 1));
        }
        return null;
    }

    // === Permission reply (v1 permId + decision <-> v2 sid/permId + decision) ===

    internal static string MapPermissionDecision(string reply) => reply switch
    {
        "always" => "always",
        "reject" or "deny" => "reject",
        _ => "once",
    };

    /// <summary>
    /// Takes the permission id from the path and the decision from the body. It then finds the
    /// owning session and posts {decision} to the v2 reply path. The caller's request is never sent
    /// itself.
    /// </summary>
    private async Task<HttpResponseMessage> ReplyPermissionAsync(HttpRequestMessage req, string path, CancellationToken ct)
    {
        // Example: "/permission/p1/reply" has length 20, so the id starts at 12 and has length 20
        // − 12 − 6 = 2, which gives "p1".
        var permId = path.Substring("/permission/".Length, path.Length - "/permission/".Length - "/reply".Length);
        var body = req.Content is null ? "" : await req.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Through MapPermissionDecision, "always" stays "always", "reject" and "deny" become
        // "reject", and any other value becomes "once".
        var decision = "once";
        try
        {
            // "reply" takes precedence over "decision". An empty body, invalid JSON or a
            // non-string value throws inside the try, which leaves "once" in place.
            if (JsonNode.Parse(body) is JsonObject o)
                decision = MapPermissionDecision(o["reply"]?.GetValue<string>() ?? o["decision"]?.GetValue<string>() ?? "once");
        }
        catch { }

        var authority = req.RequestUri!.GetLeftPart(UriPartial.Authority);
        // Each reply costs an extra GET of all pending permission requests before the real POST.
        var sid = await FindSessionForPermissionAsync(authority, req.Headers.Authorization, permId, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(sid))
            return JsonResponse("{\"ok\":false,\"reason\":\"session-not-found\"}");

        var url = authority + "/api/session/" + Uri.EscapeDataString(sid) + "/permission/" + Uri.EscapeDataString(permId) + "/reply";
        // The forwarded message is disposed when the method returns, while the response goes back
        // to the caller, who owns it.
        using var fwd = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(new JsonObject { ["decision"] = decision }.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // Only Authorization is copied onto the new message; the caller's other headers are not.
        if (req.Headers.Authorization is not null)
            fwd.Headers.Authorization = req.Headers.Authorization;
        return await base.SendAsync(fwd, ct).ConfigureAwait(false);
    }

    /// <summary>Looks up the session of a pending permission via GET /api/permission/request, matching the permission id.</summary>
    private async Task<string?> FindSessionForPermissionAsync(string authority, AuthenticationHeaderValue? auth, string permId, CancellationToken ct)
    {
        // Any failure, whether a non-success status, invalid JSON or a network error, returns
        // null, which ReplyPermissionAsync reports as session-not-found.
        try
        {
            using var get = new HttpRequestMessage(HttpMethod.Get, authority + "/api/permission/request");
            if (auth is not null) get.Headers.Authorization = auth;
            using var resp = await base.SendAsync(get, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            return FindSessionInNode(root, permId);
        }
        catch { return null; }
    }

    /// <summary>Find `sessionID` for any object whose id equals `id` — recursive over the envelope.</summary>
    private static string? FindSessionInNode(JsonNode? node, string id)
    {
        if (node is JsonObject o)
        {
            // A non-string id makes GetValue throw; both callers run this search inside try blocks
            // that turn that into null.
            if (o["id"]?.GetValue<string>() == id)
            {
                // A matching object without a sessionID does not end the search; the walk goes on
                // depth-first. Example: {data:[{id:"p1",sessionID:"s1"}]} with id "p1" returns
                // "s1".
                var sid = o["sessionID"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(sid)) return sid;
            }
            foreach (var kv in o)
            {
                var f = FindSessionInNode(kv.Value, id);
                if (!string.IsNullOrEmpty(f)) return f;
            }
            return null;
        }
        if (node is JsonArray arr)
            foreach (var it in arr) { var f = FindSessionInNode(it, id); if (!string.IsNullOrEmpty(f)) return f; }
        return null;
    }

    // === Question / form interactive prompts (answer/reject keyed by formId only) ===

    private async Task<HttpResponseMessage> ReplyQuestionAsync(HttpRequestMessage req, string path, CancellationToken ct)
    {
        // path: /question/{formId}/{answer|reject}
        var tail = path.Substring("/question/".Length);
        // LastIndexOf makes the action the last segment. Example: "/question/f1/answer" gives tail
        // "f1/answer", slash at 2, form id "f1" and action "answer". slash ≤ 0 catches a tail with
        // no slash or an empty form id.
        var slash = tail.LastIndexOf('/');
        if (slash <= 0) return JsonResponse("{\"ok\":false,\"reason\":\"bad-path\"}");
        var qid = tail.Substring(0, slash);
        var action = tail.Substring(slash + 1);

        var authority = req.RequestUri!.GetLeftPart(UriPartial.Authority);
        var auth = req.Headers.Authorization;
        // The session is found by the same recursive id search, run over the GET /api/form
        // listing.
        var sid = await FindSessionForFormAsync(authority, auth, qid, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(sid))
            return JsonResponse("{\"ok\":false,\"reason\":\"form-session-not-found\"}");

        // A reject ignores the request body. Any action other than "reject" is handled as an
        // answer.
        if (string.Equals(action, "reject", StringComparison.OrdinalIgnoreCase))
        {
            using var del = new HttpRequestMessage(HttpMethod.Delete,
                authority + "/api/session/" + Uri.EscapeDataString(sid) + "/form/" + Uri.EscapeDataString(qid));
            if (auth is not null) del.Headers.Authorization = auth;
            return await base.SendAsync(del, ct).ConfigureAwait(false);
        }

        // v2 form answer wants an object keyed by the form's field keys; v1 sent a flat array in field order.
        var body = req.Content is null ? "" : await req.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonNode? root = null;
        try { root = JsonNode.Parse(body); } catch { }
        // Uses body.answers when present. Otherwise it uses the whole parsed body, or {} when the
        // body is empty or not valid JSON.
        JsonNode? answersNode = (root as JsonObject)?["answers"] ?? root ?? new JsonObject();

        // The field keys are fetched even when the answers are not an array, which costs one more
        // GET.
        var keys = await FormFieldKeysAsync(authority, auth, sid, qid, ct).ConfigureAwait(false);
        var fixedAnswers = answersNode;
        // Only an array is reshaped, and only when keys are known. Example: keys [name, age] with
        // answers ["Ann"] give {name:"Ann", age:null}; array items beyond the key count are
        // dropped. Object answers, and arrays with no keys, are sent as they are.
        if (answersNode is JsonArray arr && keys.Count > 0)
        {
            var obj = new JsonObject();
            for (var i = 0; i < keys.Count; i++)
                obj[keys[i]] = i < arr.Count ? arr[i]?.DeepClone() : null;
            fixedAnswers = obj;
        }

        // The clone detaches the answers from the parsed body. The value is never null here,
        // thanks to the {} fallback above.
        var v2body = new JsonObject { ["answer"] = fixedAnswers!.DeepClone() };
        using var reqMsg = new HttpRequestMessage(HttpMethod.Post,
            authority + "/api/session/" + Uri.EscapeDataString(sid) + "/form/" + Uri.EscapeDataString(qid) + "/reply")
        {
            Content = new StringContent(v2body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (auth is not null) reqMsg.Headers.Authorization = auth;
        return await base.SendAsync(reqMsg, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same pattern as the permission lookup, but against the form listing; every failure gives
    /// null.
    /// </summary>
    private async Task<string?> FindSessionForFormAsync(string authority, AuthenticationHeaderValue? auth, string formId, CancellationToken ct)
    {
        try
        {
            using var get = new HttpRequestMessage(HttpMethod.Get, authority + "/api/form");
            if (auth is not null) get.Headers.Authorization = auth;
            using var resp = await base.SendAsync(get, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            return FindSessionInNode(root, formId);
        }
        catch { return null; }
    }

    /// <summary>Field keys of the matching form, in order.</summary>
    private async Task<System.Collections.Generic.List<string>> FormFieldKeysAsync(string authority, AuthenticationHeaderValue? auth, string sid, string formId, CancellationToken ct)
    {
        // An empty list, whether from a failed call or no matching form, makes ReplyQuestionAsync
        // send the answers without reshaping.
        var keys = new System.Collections.Generic.List<string>();
        try
        {
            using var get = new HttpRequestMessage(HttpMethod.Get, authority + "/api/session/" + Uri.EscapeDataString(sid) + "/form");
            if (auth is not null) get.Headers.Authorization = auth;
            using var resp = await base.SendAsync(get, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return keys;
            var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            // Only the form whose id matches contributes keys, in field order. Fields without a
            // non-empty string key are skipped.
            if (root?["data"] is JsonArray data)
                foreach (var f in data)
                    if (f is JsonObject o && o["id"]?.GetValue<string>() == formId)
                        if (o["fields"] is JsonArray fields)
                            foreach (var fd in fields)
                                if (fd is JsonObject fo && fo["key"]?.GetValue<string>() is { Length: > 0 } k)
                                    keys.Add(k);
        }
        catch { }
        return keys;
    }

    // ===== v2 -> v1 message/part translation (for GET /session/{id}/message) =====

    private static JsonNode ToV1Message(JsonNode m)
    {
        // The result always has both info and parts, even for a node that is not an object.
        var info = new JsonObject();
        var parts = new JsonArray();

        if (m is not JsonObject o)
            return new JsonObject { ["info"] = info, ["parts"] = parts };

        // A missing type becomes "" and ends up in the branch for unknown types.
        var type = o["type"]?.GetValue<string>() ?? "";
        // info.id is always set, and it is JSON null when the message has no id.
        info["id"] = o["id"]?.DeepClone();

        // time passes through as one object in both shapes.
        if (o["time"] is JsonObject time)
            info["time"] = time.DeepClone();

        // v2 carries the model as a nested object {providerID, id}; flatten back into
        // v1's info.modelID / info.providerID.
        if (o["model"] is JsonObject mdl)
        {
            // Example: model {providerID:"p", id:"m"} becomes info.modelID "m" and info.providerID
            // "p"; each is set only when present.
            var mid = mdl["id"];
            if (mid is not null) info["modelID"] = mid.DeepClone();
            var pid = mdl["providerID"];
            if (pid is not null) info["providerID"] = pid.DeepClone();
        }

        if (o["error"] is { } err)
            info["error"] = err.DeepClone();

        if (type == "user")
        {
            // A user message turns into at most one text part, taken from its text field.
            info["role"] = "user";
            if (o["text"] is { } t)
                parts.Add(new JsonObject { ["type"] = "text", ["text"] = t.DeepClone() });
        }
        else if (type == "assistant")
        {
            info["role"] = "assistant";
            // finish is copied only for assistant messages.
            if (o["finish"] is { } f)
                info["finish"] = f.DeepClone();

            // Content entries turn into parts in order; AddContentPart drops any type it does not
            // handle.
            if (o["content"] is JsonArray content)
                foreach (var c in content)
                    AddContentPart(parts, c!);
        }
        else if (type == "system" || type == "synthetic")
        {
            // System and synthetic messages are given the user role, with one text part flagged
            // synthetic:true. Missing text gives an empty string.
            info["role"] = "user";
            var txt = o["text"]?.GetValue<string>() ?? "";
            parts.Add(new JsonObject { ["type"] = "text", ["text"] = txt, ["synthetic"] = true });
        }
        else
        {
            // Unknown message shape: degrade to an assistant text echo rather than drop it.
            var txt = o["text"]?.GetValue<string>();
            // Unknown types get the assistant role and gain a part only when their text is
            // non-empty, so they can end up with no parts.
            info["role"] = "assistant";
            if (!string.IsNullOrEmpty(txt))
                parts.Add(new JsonObject { ["type"] = "text", ["text"] = txt, ["synthetic"] = true });
        }

        return new JsonObject { ["info"] = info, ["parts"] = parts };
    }

    private static void AddContentPart(JsonArray parts, JsonNode c)
    {
        if (c is not JsonObject o)
            return;
        // Text and reasoning entries carry their text as they are, tool entries are converted, and
        // every other type is dropped.
        var t = o["type"]?.GetValue<string>();
        if (t == "text")
            parts.Add(new JsonObject { ["type"] = "text", ["text"] = o["text"]?.DeepClone() });
        else if (t == "reasoning")
            parts.Add(new JsonObject { ["type"] = "reasoning", ["text"] = o["text"]?.DeepClone() });
        else if (t == "tool")
            parts.Add(ToV1ToolPart(o));
        // anything else is skipped
    }

    /// <summary>
    /// v2 tool part: {id, name, time, state:{status:"streaming|running|completed|…",
    ///                content:[{type:"text"|"file",…}], input, metadata, error?}}
    /// → v1 part: {type:"tool", tool, callID, time, state:{status, input, metadata, error?, output}}.
    /// "streaming" becomes "running"; other statuses pass through.
    /// </summary>
    private static JsonNode ToV1ToolPart(JsonObject o)
    {
        // The v2 name becomes v1 tool, and the v2 id becomes callID.
        var val = new JsonObject
        {
            ["type"] = "tool",
            ["tool"] = o["name"]?.DeepClone(),
            ["callID"] = o["id"]?.DeepClone(),
        };
        if (o["time"] is JsonObject time)
            val["time"] = time.DeepClone();

        var state = new JsonObject();
        if (o["state"] is JsonObject st)
        {
            // A missing status counts as "running", and "streaming" is renamed to "running".
            // Example: "completed" passes through unchanged.
            var sv = st["status"]?.GetValue<string>() ?? "running";
            state["status"] = sv == "streaming" ? "running" : sv;
            if (st["input"] is { } inp)
                state["input"] = inp.DeepClone();
            if (st["metadata"] is { } meta)
                state["metadata"] = meta.DeepClone();
            // Keep the tool error, if any.
            if (st["error"] is { } err)
                state["error"] = err.DeepClone();
            // output is set only when the state has a content array, and it is joined into a
            // single string.
            if (st["content"] is JsonArray content)
                state["output"] = JoinToolContent(content);
        }
        else
        {
            // A tool without a state object is reported as running, with no input or output.
            state["status"] = "running";
        }
        val["state"] = state;
        return val;
    }

    /// <summary>
    /// Text entries add their text, or "" when it is missing. File entries add "[file] " plus their
    /// name, or their uri when there is no name. Other entries are skipped. Entries are joined by
    /// newlines, for example [{type:text,text:"a"},{type:file,name:"x.png"}] gives "a\n[file]
    /// x.png".
    /// </summary>
    private static string JoinToolContent(JsonArray contentArr)
    {
        var sb = new StringBuilder();
        foreach (var contentNode in contentArr)
        {
            if (contentNode is not JsonObject content) continue;
            var t = content["type"]?.GetValue<string>();
            if (t == "text")
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(content["text"]?.GetValue<string>() ?? "");
            }
            else if (t == "file")
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("[file] " + (content["name"]?.GetValue<string>() ?? content["uri"]?.GetValue<string>() ?? ""));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// v2 GET /api/provider lists providers flat ({id,name}) and GET /api/model lists models
    /// with their providerID. v1 => {all:[{id,name,models:{modelID:info}}],default:{},connected:[]}.
    /// Rebuild each provider's models dict from the /api/model rows, keeping capabilities.input.
    /// </summary>
    private async Task<HttpResponseMessage> BuildProviderV1Async(HttpRequestMessage original, CancellationToken ct)
    {
        // Both upstream calls go straight to the inner handler and reuse the caller's authority
        // and Authorization header.
        var authority = original.RequestUri!.GetLeftPart(UriPartial.Authority);
        var auth = original.Headers.Authorization;

        // Each call gets a fresh message, because an HttpRequestMessage cannot be sent twice.
        HttpRequestMessage Get(string path)
        {
            var m = new HttpRequestMessage(HttpMethod.Get, authority + path);
            if (auth is not null) m.Headers.Authorization = auth;
            return m;
        }

        // These empty defaults mean a failed call gives providers without models, or an empty all
        // list; it does not give an error.
        JsonArray providersArr = new();
        JsonArray modelsArr = new();

        using (var pr = await base.SendAsync(Get("/api/provider"), ct).ConfigureAwait(false))
            if (pr.IsSuccessStatusCode)
            {
                // Invalid JSON in a success response is not caught here and surfaces as an
                // exception from SendAsync.
                var data = AsDataArray(JsonNode.Parse(await pr.Content.ReadAsStringAsync().ConfigureAwait(false)));
                providersArr = data ?? new JsonArray();
            }

        using (var pr = await base.SendAsync(Get("/api/model"), ct).ConfigureAwait(false))
            if (pr.IsSuccessStatusCode)
            {
                var data = AsDataArray(JsonNode.Parse(await pr.Content.ReadAsStringAsync().ConfigureAwait(false)));
                modelsArr = data ?? new JsonArray();
            }

        // Group models by providerID, rebuilding the v1 models{modelID: info} dict.
        var modelsByProvider = new Dictionary<string, JsonObject>();
        foreach (var m in modelsArr)
        {
            if (m is not JsonObject model) continue;
            // Models without a providerID are skipped entirely.
            var pid = model["providerID"]?.GetValue<string>() ?? "";
            if (pid.Length == 0) continue;
            // The provider's bag is created before the model id is checked, so a provider may end
            // up with an empty models dictionary.
            if (!modelsByProvider.TryGetValue(pid, out var bag))
                modelsByProvider[pid] = bag = new JsonObject();
            // modelID is preferred over id, and models with neither are skipped.
            var mid = model["modelID"]?.GetValue<string>() ?? model["id"]?.GetValue<string>() ?? "";
            if (mid.Length == 0) continue;
            // name falls back to the model id.
            var info = new JsonObject
            {
                ["id"] = mid,
                ["name"] = model["name"]?.DeepClone() ?? mid,
            };
            // Preserve capabilities.input (image/text).
            if (model["capabilities"] is JsonObject caps)
            {
                var rebuilt = new JsonObject();
                // Only the image and text flags survive. Example: input {image:true, text:true,
                // audio:false} becomes {input:{image:true, text:true}}.
                if (caps["input"]?["image"] is { } img)
                    rebuilt["image"] = img.DeepClone();
                if (caps["input"]?["text"] is { } txt)
                    rebuilt["text"] = txt.DeepClone();
                info["capabilities"] = new JsonObject { ["input"] = rebuilt };
            }
            // A later row with the same model id overwrites an earlier one.
            bag[mid] = info;
        }

        var providersPlusModels = new JsonArray();
        // Each listed provider gets its model dictionary, or {} when it has none; models whose
        // provider is not listed are dropped.
        foreach (var providerNode in providersArr)
        {
            if (providerNode is not JsonObject provider) continue;
            var pid = provider["id"]?.GetValue<string>() ?? "";
            providersPlusModels.Add(new JsonObject
            {
                ["id"] = pid,
                ["name"] = provider["name"]?.DeepClone() ?? pid,
                ["models"] = modelsByProvider.TryGetValue(pid, out var ms) ? ms : new JsonObject(),
            });
        }

        // default and connected are always empty.
        var body = new JsonObject
        {
            ["all"] = providersPlusModels,
            ["default"] = new JsonObject(),
            ["connected"] = new JsonArray(),
        }.ToJsonString();
        // The reply is built here and is always 200, even when both upstream calls failed.
        return JsonResponse(body);
    }

    private async Task RewritePromptAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var body = "";
        if (req.Content is not null)
            body = await req.Content.ReadAsStringAsync().ConfigureAwait(false);

        JsonObject? v1 = null;
        // When the body is not JSON, v1 stays null; no model or agent call is made and the prompt
        // goes out as {text:""}.
        try { v1 = JsonNode.Parse(body) as JsonObject; } catch { /* not JSON */ }

        // v2 selects model and agent via separate calls (POST /api/session/{id}/model|agent), not prompt fields.
        var sid = ExtractSessionId(req.RequestUri!.AbsolutePath);
        var auth = req.Headers.Authorization;
        // The model object is forwarded as it is, before the prompt, and its failure is ignored.
        // sid is null unless the path still has its v1 "/session/{id}/" form.
        if (v1?["model"] is JsonObject m && sid is not null)
        {
            var modelBody = new JsonObject { ["model"] = m.DeepClone() };
            await PostJsonAsync(req, "/api/session/" + Uri.EscapeDataString(sid) + "/model", modelBody.ToJsonString(), auth, ct).ConfigureAwait(false);
        }
        // The agent value can be any JSON type and is sent under "agent".
        if (v1?["agent"] is { } ag && sid is not null)
        {
            var agentBody = new JsonObject { ["agent"] = ag.DeepClone() };
            await PostJsonAsync(req, "/api/session/" + Uri.EscapeDataString(sid) + "/agent", agentBody.ToJsonString(), auth, ct).ConfigureAwait(false);
        }

        // v2 prompt payload = { text: <joined prompt text> }, v1 = { parts:[{type,text}] }
        var text = new StringBuilder();
        // Only parts of type "text" that have text count, joined by newlines. Example:
        // [{type:text,text:"hi"},{type:file},{type:text,text:"more"}] gives "hi\nmore".
        if (v1?["parts"] is JsonArray parts)
        {
            foreach (var p in parts)
            {
                if (p is not JsonObject po)
                    continue;
                if (po["type"]?.GetValue<string>() != "text")
                    continue;
                if (po["text"] is { } t)
                {
                    if (text.Length > 0)
                        text.Append('\n');
                    text.Append(t.GetValue<string>());
                }
            }
        }

        var v2 = new JsonObject { ["text"] = text.ToString() };
        // metadata is the only other v1 field that is carried over.
        if (v1?["metadata"] is { } metadata)
            v2["metadata"] = metadata.DeepClone();

        // The original content is replaced; the forward later in SendAsync sends this new body.
        req.Content = new StringContent(v2.ToJsonString(), Encoding.UTF8, "application/json");
    }

    /// <summary>Fire a JSON POST to an arbitrary v2 path on the same authority (best-effort, errors ignored).</summary>
    private async Task PostJsonAsync(HttpRequestMessage original, string path, string json, AuthenticationHeaderValue? auth, CancellationToken ct)
    {
        // The target authority is the caller's, taken before SendAsync rewrites RequestUri.
        var authority = original.RequestUri!.GetLeftPart(UriPartial.Authority);
        using var r = new HttpRequestMessage(HttpMethod.Post, authority + path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        if (auth is not null) r.Headers.Authorization = auth;
        // Every exception is swallowed, cancellation included. The response is disposed at once
        // and its status is never checked.
        try { using var _ = await base.SendAsync(r, ct).ConfigureAwait(false); } catch { /* best-effort */ }
    }

    private static string? ExtractSessionId(string path)
    {
        // Example: "/session/abc/prompt_async" gives "abc". "/session/abc", which has no further
        // slash, gives null, and so does any "/api/session/..." path.
        if (!path.StartsWith("/session/", StringComparison.Ordinal)) return null;
        var rest = path.Substring("/session/".Length);
        var slash = rest.IndexOf('/');
        if (slash <= 0) return null;
        return rest.Substring(0, slash);
    }

    // ===== node helpers =====

    private static JsonArray? AsDataArray(JsonNode? node)
    {
        // Accepts either a bare array or a {data:[...]} envelope; anything else gives null.
        if (node is JsonArray arr)
            return arr;
        if (node?["data"] is JsonArray data)
            return data;
        return null;
    }

    private static JsonNode? Unwrap(JsonNode node, bool preserveIfNoData)
    {
        // When data is present, a detached copy of it is returned. Otherwise the result is a copy
        // of the whole node when preserveIfNoData is true, or null.
        var data = node["data"];
        if (data is not null)
            return data.DeepClone();
        return preserveIfNoData ? node.DeepClone() : null;
    }

    /// <summary>
    /// Always 200 OK with a UTF-8 JSON body, including the local ok:false replies.
    /// </summary>
    private static HttpResponseMessage JsonResponse(string json) =>
        new(System.Net.HttpStatusCode.OK)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
}
