/*
 * Defines the shapes of shared-session records and a client for a web service that creates, lists,
 * fetches, accepts and declines session shares between users. Each call asks TokenService for a
 * new HttpClient, disposes it at the end, and turns any non-success status into an exception
 * through EnsureSuccessStatusCode. Responses are read as camelCase JSON matched
 * case-insensitively. A body that is JSON null becomes an empty object or an empty list rather
 * than null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// A summary row used in the received and sent lists; the shared content itself is fetched
/// separately by id.
/// </summary>
public class SessionShareItem
{
   public string Id { get; set; } = "";
   public string FromUserId { get; set; } = "";
   public string FromUserName { get; set; } = "";
   public string FromDisplayName { get; set; } = "";
   public string ToUserId { get; set; } = "";
   public string Title { get; set; } = "";
   public string PreviewText { get; set; } = "";
   public int Mode { get; set; }
   public int Status { get; set; }
   public DateTime CreationTime { get; set; }
   public string SourceSessionId { get; set; } = "";
   public DateTime? AcceptedAt { get; set; }

   /// <summary>
   /// Status and Mode are raw integers from the service, and only the value 0 is given a meaning
   /// here.
   /// </summary>
   public bool IsPending => Status == 0;
   public bool IsFull => Mode == 0;
}

public class SessionShareContent
{
   public string Id { get; set; } = "";
   public string FromUserId { get; set; } = "";
   public string FromUserName { get; set; } = "";
   public string FromDisplayName { get; set; } = "";
   public string Title { get; set; } = "";
   public string PayloadText { get; set; } = "";
   public int Mode { get; set; }
   public int Status { get; set; }
   public DateTime CreationTime { get; set; }
}

public class SessionShareApiService
{
   private readonly TokenService _tokenService;
   private readonly string _siteUrl;
   /// <summary>
   /// One shared options instance: camelCase names when writing the request body, and
   /// case-insensitive matching when reading responses.
   /// </summary>
   private static readonly JsonSerializerOptions JsonOpts = new()
   {
      PropertyNameCaseInsensitive = true,
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
   };

   /// <summary>
   /// The default base address applies only when no siteUrl is passed. Paths are appended by plain
   /// concatenation, so a trailing slash on siteUrl would produce a doubled slash.
   /// </summary>
   public SessionShareApiService(TokenService tokenService, string siteUrl = "https://admin.share-portal.example")
   {
      _tokenService = tokenService;
      _siteUrl = siteUrl;
   }

   public async Task<SessionShareItem> CreateAsync(
      string toUserId, int mode, string title, string previewText, string payloadText,
      string sourceSessionId, string sourceMachine)
   {
      using var client = await _tokenService.CreateClientAsync();
      // The anonymous object's property names become the JSON field names, which the naming policy
      // keeps in camelCase.
      var body = JsonSerializer.Serialize(new
      {
         toUserId,
         mode,
         title,
         previewText,
         payloadText,
         sourceSessionId,
         sourceMachine,
      }, JsonOpts);
      using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
      var response = await client.PostAsync(_siteUrl + "/api/session-share", content);
      response.EnsureSuccessStatusCode();
      var json = await response.Content.ReadAsStringAsync();
      // The service's reply to the create call is read back as the new share's summary.
      return JsonSerializer.Deserialize<SessionShareItem>(json, JsonOpts) ?? new SessionShareItem();
   }

   public async Task<List<SessionShareItem>> GetReceivedAsync()
   {
      using var client = await _tokenService.CreateClientAsync();
      var response = await client.GetAsync(_siteUrl + "/api/session-share/received");
      response.EnsureSuccessStatusCode();
      var json = await response.Content.ReadAsStringAsync();
      return JsonSerializer.Deserialize<List<SessionShareItem>>(json, JsonOpts) ?? new List<SessionShareItem>();
   }

   public async Task<List<SessionShareItem>> GetSentAsync()
   {
      using var client = await _tokenService.CreateClientAsync();
      var response = await client.GetAsync(_siteUrl + "/api/session-share/sent");
      response.EnsureSuccessStatusCode();
      var json = await response.Content.ReadAsStringAsync();
      return JsonSerializer.Deserialize<List<SessionShareItem>>(json, JsonOpts) ?? new List<SessionShareItem>();
   }

   public async Task<SessionShareContent> GetContentAsync(string id)
   {
      using var client = await _tokenService.CreateClientAsync();
      // The id is percent-escaped so that characters such as '/' or '?' stay inside one path
      // segment.
      var response = await client.GetAsync(_siteUrl + "/api/session-share/" + Uri.EscapeDataString(id));
      response.EnsureSuccessStatusCode();
      var json = await response.Content.ReadAsStringAsync();
      return JsonSerializer.Deserialize<SessionShareContent>(json, JsonOpts) ?? new SessionShareContent();
   }

   public async Task AcceptAsync(string id, string? machine = null)
   {
      using var client = await _tokenService.CreateClientAsync();
      var url = _siteUrl + "/api/session-share/" + Uri.EscapeDataString(id) + "/accept";
      // The machine query parameter is sent only when a non-blank name is given.
      if (!string.IsNullOrWhiteSpace(machine))
         url += "?machine=" + Uri.EscapeDataString(machine);
      // The POST carries no body, and only the status code is checked.
      using var response = await client.PostAsync(url, null);
      response.EnsureSuccessStatusCode();
   }

   public async Task DeclineAsync(string id)
   {
      using var client = await _tokenService.CreateClientAsync();
      using var response = await client.PostAsync(_siteUrl + "/api/session-share/" + Uri.EscapeDataString(id) + "/decline", null);
      response.EnsureSuccessStatusCode();
   }
}
