/*
 * Wraps the skill marketplace's HTTP endpoints as async methods. Each method asks TokenService for
 * a client, builds a URL from the site root, sends one request and turns the reply into typed
 * records. Every call follows the same path: get and dispose a client, check the status, then
 * deserialize the body with the shared camelCase options. Where the body deserializes to null,
 * most methods substitute an empty list or a new object. A few methods first map specific statuses
 * (204, 403, 404) to null or to SkillPackageMissingException before the generic status check. No
 * state is kept between calls beyond the token service and the site root, so the methods can be
 * called in any order.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>
    /// Holds only the injected token service and site root; every request method disposes the
    /// client it gets from TokenService before returning.
    /// </summary>
    public class SkillApiService
    {
        private readonly TokenService _tokenService;
        /// <summary>
        /// Prefixed to every request path with a slash, so a root ending in a slash would produce a
        /// double slash in each built URL.
        /// </summary>
        private readonly string _siteUrl;

        /// <summary>
        /// Neither argument is checked here, so a null token service fails only at the first
        /// request, with a NullReferenceException.
        /// </summary>
        public SkillApiService(TokenService tokenService, string siteUrl = "https://admin.skillhub.example")
        {
            _tokenService = tokenService;
            _siteUrl = siteUrl;
        }

        /// <summary>列出云端用户 Skill</summary>
        public async System.Threading.Tasks.Task<List<CloudSkillInfo>> ListCloudSkillsAsync()
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/skill/list");
            // Any non-success status throws HttpRequestException, so callers never receive a
            // partial or empty list for a failed call.
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            // A JSON body of null yields an empty list rather than null, so callers can enumerate
            // the result without a null check.
            return JsonSerializer.Deserialize<List<CloudSkillInfo>>(body, JsonOpts) ?? new List<CloudSkillInfo>();
        }

        /// <summary>下载 Skill zip 字节</summary>
        public async System.Threading.Tasks.Task<byte[]> DownloadSkillAsync(System.Guid id)
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/skill/{id}/download");
            resp.EnsureSuccessStatusCode();
            // The whole zip is read into one byte array, so the full package is held in memory at
            // once.
            return await resp.Content.ReadAsByteArrayAsync();
        }

        /// <summary>获取专家团推荐的 Skill（latest）</summary>
        public async System.Threading.Tasks.Task<SkillRecommendation?> GetSkillRecommendationAsync(int days = 7)
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/skill-master/latest?days={days}");
            // A 204 means there is no recommendation. This is checked before
            // EnsureSuccessStatusCode, which would accept 204 and leave an empty body for the
            // deserializer.
            if (resp.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync();
            // A 200 with a blank body or a literal null also means no recommendation;
            // deserializing an empty string would otherwise throw JsonException.
            if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null") return null;
            return JsonSerializer.Deserialize<SkillRecommendation>(json, JsonOpts);
        }

        /// <summary>上报用户对 Skill 推荐的操作（install/open/dismiss）</summary>
        public async System.Threading.Tasks.Task ActSkillRecommendationAsync(string id, string action)
        {
            // A null or empty id returns without a request. Unlike ActSkillDraftAsync, a
            // whitespace-only id is still sent.
            if (string.IsNullOrEmpty(id)) return;
            using var client = await _tokenService.CreateClientAsync();
            // The action is escaped into the query string: 'dismiss' passes through unchanged,
            // while a space would become %20. No request body is sent.
            var resp = await client.PostAsync(
                $"{_siteUrl}/api/skill-master/{id}/act?action={System.Uri.EscapeDataString(action)}",
                content: null);
            resp.EnsureSuccessStatusCode();
        }

        // ---- Skill 草稿审核（用户侧：查看 / 确认应用 / 忽略） ----

        public async System.Threading.Tasks.Task<List<SkillDraftListItem>> GetSkillDraftsAsync(int days = 30)
        {
            using var client = await _tokenService.CreateClientAsync();
            // days goes into the query unchecked, so zero or negative values reach the server as
            // given.
            var resp = await client.GetAsync($"{_siteUrl}/api/skill-master/drafts?days={days}");
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<SkillDraftListItem>>(json, JsonOpts) ?? new List<SkillDraftListItem>();
        }

        public async System.Threading.Tasks.Task<SkillDraftDetail?> GetSkillDraftAsync(string id)
        {
            // A null, empty or whitespace-only id short-circuits to null without any request.
            if (string.IsNullOrWhiteSpace(id)) return null;
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/skill-master/drafts/{System.Uri.EscapeDataString(id)}");
            // Both 404 and 204 turn into null instead of an exception; every other error status
            // still throws at the next line.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound || resp.StatusCode == System.Net.HttpStatusCode.NoContent)
                return null;
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync();
            // The same blank-or-null body guard as in the recommendation call, so a 200 carrying
            // no draft also yields null.
            if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null") return null;
            return JsonSerializer.Deserialize<SkillDraftDetail>(json, JsonOpts);
        }

        public async System.Threading.Tasks.Task ActSkillDraftAsync(string id, string action)
        {
            // A blank id returns without a request. Otherwise both id and action are escaped, e.g.
            // id 'a b' becomes 'a%20b'.
            if (string.IsNullOrWhiteSpace(id)) return;
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.PostAsync(
                $"{_siteUrl}/api/skill-master/drafts/{System.Uri.EscapeDataString(id)}/act?action={System.Uri.EscapeDataString(action)}",
                content: null);
            resp.EnsureSuccessStatusCode();
        }

        // ---- Skill 市场（全远程） ----

        /// <summary>上传 Skill zip 到云端</summary>
        public async System.Threading.Tasks.Task<CloudSkillInfo> UploadSkillAsync(byte[] zipBytes, string fileName)
        {
            using var client = await _tokenService.CreateClientAsync();
            // Disposing the multipart body at the end of the method also disposes the file part
            // added to it.
            using var content = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(zipBytes);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            // The zip is sent as form field 'file', with the caller's fileName as the uploaded
            // filename.
            content.Add(fileContent, "file", fileName);

            var resp = await client.PostAsync($"{_siteUrl}/api/skill/upload", content);
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            // A null JSON reply yields an empty CloudSkillInfo rather than null.
            return JsonSerializer.Deserialize<CloudSkillInfo>(body, JsonOpts) ?? new CloudSkillInfo();
        }

        // ---- 远程市场 ----

        /// <summary>搜索市场 Skill</summary>
        public async System.Threading.Tasks.Task<List<MarketSkillItem>> SearchMarketAsync(string? search = null, string? category = null, string? sort = null)
        {
            // Delegates with no API-key, tier or paging arguments, and keeps only Items from the
            // paged result.
            var result = await SearchMarketPagedAsync(search, category, sort);
            return result.Items;
        }

        /// <summary>分页搜索市场 Skill</summary>
        public async System.Threading.Tasks.Task<MarketSearchResult> SearchMarketPagedAsync(string? search = null, string? category = null, string? sort = null, string? requiresApiKey = null, int? skipCount = null, int? maxResultCount = null, string? tier = null)
        {
            using var client = await _tokenService.CreateClientAsync();
            var queryParts = new List<string>();
            // Each filter is added only when non-empty. For example, search 'pdf tools' with
            // skipCount 20 gives '?search=pdf%20tools&skipCount=20', and with no filters the query
            // string is empty.
            if (!string.IsNullOrEmpty(search)) queryParts.Add("search=" + System.Uri.EscapeDataString(search));
            if (!string.IsNullOrEmpty(category)) queryParts.Add("category=" + System.Uri.EscapeDataString(category));
            if (!string.IsNullOrEmpty(sort)) queryParts.Add("sort=" + System.Uri.EscapeDataString(sort));
            // requiresApiKey is written into the query as given, so the caller must pass a value
            // that is already query-safe.
            if (!string.IsNullOrEmpty(requiresApiKey)) queryParts.Add("requiresApiKey=" + requiresApiKey);
            if (!string.IsNullOrEmpty(tier)) queryParts.Add("tier=" + System.Uri.EscapeDataString(tier));
            // Paging values are sent only when they have a value; a zero is sent as 0, not
            // omitted.
            if (skipCount.HasValue) queryParts.Add($"skipCount={skipCount.Value}");
            if (maxResultCount.HasValue) queryParts.Add($"maxResultCount={maxResultCount.Value}");
            var query = queryParts.Count > 0 ? "?" + string.Join("&", queryParts) : "";
            var resp = await client.GetAsync($"{_siteUrl}/api/skill-market/list{query}");
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<MarketSearchResult>(body, JsonOpts) ?? new MarketSearchResult();
        }

        /// <summary>获取市场分类列表</summary>
        public async System.Threading.Tasks.Task<List<string>> GetMarketCategoriesAsync()
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/skill-market/categories");
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<string>>(body, JsonOpts) ?? new List<string>();
        }

        /// <summary>下载 Skill 包（直接返回字节）</summary>
        public async System.Threading.Tasks.Task<byte[]> DownloadMarketSkillAsync(string id)
        {
            using var client = await _tokenService.CreateClientAsync();
            // The download is a POST with no body, unlike the GET used for personal skill
            // downloads.
            var resp = await client.PostAsync($"{_siteUrl}/api/skill-market/{id}/download", content: null);
            // Both 403 and 404 become SkillPackageMissingException. This lets callers tell a
            // missing or inaccessible package apart from other failures, which throw
            // HttpRequestException at EnsureSuccessStatusCode.
            if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden
                || resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                throw new SkillPackageMissingException();
            }
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Throws on any non-success status, including 404. TryGetMarketItemAsync is the variant
        /// that returns null for 403 and 404.
        /// </summary>
        public async System.Threading.Tasks.Task<MarketSkillItem> GetMarketItemAsync(string id)
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/skill-market/{id}");
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<MarketSkillItem>(body, JsonOpts) ?? new MarketSkillItem();
        }

        /// <summary>查询单条市场 Skill 元数据；不存在或无权访问时返回 null</summary>
        public async System.Threading.Tasks.Task<MarketSkillItem?> TryGetMarketItemAsync(string id)
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/skill-market/{id}");
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound
                || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return null;
            }
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            // There is no fallback object here, so a JSON null body also yields null, alongside
            // the 403 and 404 cases above.
            return JsonSerializer.Deserialize<MarketSkillItem>(body, JsonOpts);
        }

        /// <summary>
        /// Reads the item's package endpoint rather than its metadata endpoint; a null JSON reply
        /// becomes an empty detail object.
        /// </summary>
        public async System.Threading.Tasks.Task<MarketSkillPackageDetail> GetMarketPackageDetailAsync(string id)
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/skill-market/{id}/package");
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<MarketSkillPackageDetail>(body, JsonOpts) ?? new MarketSkillPackageDetail();
        }

        // ---- 策略市场 ----

        public async System.Threading.Tasks.Task<List<PolicySkillItem>> GetMyPolicySkillsAsync()
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/skill-policy/my-skills");
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            // A null reply becomes an empty list, the same as for the other list calls.
            return JsonSerializer.Deserialize<List<PolicySkillItem>>(body, JsonOpts) ?? new List<PolicySkillItem>();
        }

        // ---- 本地 Skill（远程）----

        public async System.Threading.Tasks.Task<List<UserSkillItem>> ListUserSkillsAsync()
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/user-skill/list");
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<UserSkillItem>>(body, JsonOpts) ?? new List<UserSkillItem>();
        }

        /// <summary>
        /// The uploaded filename is always slug plus '.zip', so fileName is not a parameter here.
        /// origin is sent as its decimal text, e.g. 2 becomes '2'.
        /// </summary>
        public async System.Threading.Tasks.Task<UserSkillItem> UploadUserSkillAsync(
            byte[] zipBytes,
            string slug,
            int origin,
            string? sourceSkillId,
            string? sourceSlug,
            System.DateTime? contentModifiedAt = null)
        {
            using var client = await _tokenService.CreateClientAsync();
            using var content = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(zipBytes);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            content.Add(fileContent, "file", slug + ".zip");
            content.Add(new StringContent(slug), "slug");
            content.Add(new StringContent(origin.ToString()), "origin");
            // Optional source fields are left out of the form entirely when null or empty, rather
            // than sent blank.
            if (!string.IsNullOrEmpty(sourceSkillId)) content.Add(new StringContent(sourceSkillId), "sourceSkillId");
            if (!string.IsNullOrEmpty(sourceSlug)) content.Add(new StringContent(sourceSlug), "sourceSlug");
            // The timestamp is converted to UTC and written in round-trip 'o' format.
            // ToUniversalTime treats a DateTime of Unspecified kind as local time.
            if (contentModifiedAt.HasValue)
                content.Add(new StringContent(contentModifiedAt.Value.ToUniversalTime().ToString("o")), "contentModifiedAt");

            var resp = await client.PostAsync($"{_siteUrl}/api/user-skill/upload", content);
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<UserSkillItem>(body, JsonOpts) ?? new UserSkillItem();
        }

        public async System.Threading.Tasks.Task<SkillSubmitResult> SubmitToMarketAsync(
            byte[] zipBytes,
            string slug,
            string machine,
            string? category = null,
            System.Guid? targetSkillId = null,
            bool overwrite = false)
        {
            using var client = await _tokenService.CreateClientAsync();
            using var content = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(zipBytes);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            content.Add(fileContent, "file", slug + ".zip");
            content.Add(new StringContent(slug), "slug");
            // machine is a non-nullable parameter, but an empty value still drops the field from
            // the form.
            if (!string.IsNullOrEmpty(machine)) content.Add(new StringContent(machine), "machine");
            if (!string.IsNullOrEmpty(category)) content.Add(new StringContent(category), "category");
            // A Guid.Empty target is treated the same as no target, so the field is left out.
            if (targetSkillId.HasValue && targetSkillId.Value != System.Guid.Empty)
                content.Add(new StringContent(targetSkillId.Value.ToString()), "targetSkillId");
            // overwrite is only ever sent as 'true'; false omits the field altogether.
            if (overwrite) content.Add(new StringContent("true"), "overwrite");

            var resp = await client.PostAsync($"{_siteUrl}/api/user-skill/submit-market", content);
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            // A null JSON reply yields a new SkillSubmitResult rather than null.
            return JsonSerializer.Deserialize<SkillSubmitResult>(body, JsonOpts) ?? new SkillSubmitResult();
        }

        public async System.Threading.Tasks.Task<List<MySkillSubmissionItem>> ListMySubmissionsAsync()
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/user-skill/submissions");
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<MySkillSubmissionItem>>(body, JsonOpts) ?? new List<MySkillSubmissionItem>();
        }

        public async System.Threading.Tasks.Task<byte[]> DownloadUserSkillAsync(string id)
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/user-skill/{id}/download");
            resp.EnsureSuccessStatusCode();
            // Returns the raw package bytes with no status mapping, so 403 or 404 throw
            // HttpRequestException here.
            return await resp.Content.ReadAsByteArrayAsync();
        }

        public async System.Threading.Tasks.Task DeleteUserSkillAsync(string id)
        {
            using var client = await _tokenService.CreateClientAsync();
            // Deletion is a POST to a delete path with no body, not an HTTP DELETE.
            var resp = await client.PostAsync($"{_siteUrl}/api/user-skill/{id}/delete", content: null);
            resp.EnsureSuccessStatusCode();
        }

        public async System.Threading.Tasks.Task<List<UserSkillChangeItem>> GetUserSkillChangesAsync(long since)
        {
            using var client = await _tokenService.CreateClientAsync();
            // since is passed through as a plain number. No cursor is kept in this class, so
            // tracking it between calls is left to the caller.
            var resp = await client.GetAsync($"{_siteUrl}/api/user-skill/changes?since={since}");
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<UserSkillChangeItem>>(body, JsonOpts) ?? new List<UserSkillChangeItem>();
        }

        /// <summary>
        /// Shared by every deserialization call. The camelCase policy lets JSON names such as
        /// 'sourceSkillId' bind to PascalCase properties. Case-insensitive matching is not enabled,
        /// so differently cased names stay unbound.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
    }
}
