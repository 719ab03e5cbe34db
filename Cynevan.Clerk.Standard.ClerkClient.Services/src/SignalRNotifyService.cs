/*
 * The client's realtime channel to the account server: one hub connection at /signalr/notify,
 * authorized with an access token fetched from the caller's provider at every handshake, so a
 * refreshed token is used on reconnects. Hub messages become events: Notify (balloons, shares,
 * skill changes, remote requests), WecomChat (a messenger chat relayed to this machine) and
 * WecomBindPending (a binding waiting for the user's confirmation); SendWecomReplyAsync answers a
 * messenger chat through the hub. OnStateChanged reports "connected", "reconnecting" and
 * "disconnected". A lost link reconnects on its own without giving up; a first start that fails
 * throws to the caller and keeps retrying in the background until StopAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class SignalRNotifyService : IDisposable
{
    private HubConnection? _conn;
    private CancellationTokenSource? _cts;

    public event Action<NotifyPayload>? OnNotify;
    public event Action<string>? OnStateChanged;
    /// <summary>chatId, text, attachments (never null).</summary>
    public event Action<string, string, List<NotifyAttachment>>? OnWecomChat;
    /// <summary>bindingId, messenger user id, machine name.</summary>
    public event Action<string, string, string>? OnWecomBindPending;

    public async Task StartAsync(string siteUrl, Func<Task<string>> tokenProvider)
    {
        await StopAsync();
        var cts = _cts = new CancellationTokenSource();
        var conn = _conn = new HubConnectionBuilder()
            .WithUrl((siteUrl ?? "").TrimEnd('/') + "/signalr/notify", options =>
            {
                options.AccessTokenProvider = async () => await tokenProvider();
            })
            .WithAutomaticReconnect(new EndlessRetryPolicy())
            .Build();

        conn.On<NotifyPayload>("Notify", p => { if (p != null) OnNotify?.Invoke(p); });
        conn.On<string, string, List<NotifyAttachment>?>("WecomChat",
            (chatId, text, attachments) => OnWecomChat?.Invoke(chatId ?? "", text ?? "", attachments ?? new List<NotifyAttachment>()));
        conn.On<string, string, string?>("WecomBindPending",
            (bindingId, wecomUserid, machineName) => OnWecomBindPending?.Invoke(bindingId ?? "", wecomUserid ?? "", machineName ?? ""));
        conn.Reconnecting += _ => { OnStateChanged?.Invoke("reconnecting"); return Task.CompletedTask; };
        conn.Reconnected += _ => { OnStateChanged?.Invoke("connected"); return Task.CompletedTask; };
        conn.Closed += _ => { if (!cts.IsCancellationRequested) OnStateChanged?.Invoke("disconnected"); return Task.CompletedTask; };

        try
        {
            await conn.StartAsync(cts.Token);
        }
        catch
        {
            _ = RetryStartAsync(conn, cts.Token);
            throw;
        }
        OnStateChanged?.Invoke("connected");
    }

    /// <summary>Tries the first start again every 2 s, doubling up to 30 s, until it connects or is stopped.</summary>
    private async Task RetryStartAsync(HubConnection conn, CancellationToken ct)
    {
        var delay = 2000;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(delay, ct);
                if (conn.State != HubConnectionState.Disconnected) return;
                await conn.StartAsync(ct);
                OnStateChanged?.Invoke("connected");
                return;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                LogService.Write("[Realtime] start retry failed: " + ex.Message);
                delay = Math.Min(delay * 2, 30000);
            }
        }
    }

    /// <summary>Sends a reply into a messenger chat; throws when the channel is not connected.</summary>
    public async Task SendWecomReplyAsync(string chatId, string text)
    {
        var conn = _conn ?? throw new InvalidOperationException("realtime channel not started");
        await conn.InvokeAsync("WecomReply", chatId, text);
    }

    public async Task StopAsync()
    {
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        var conn = _conn;
        _conn = null;
        if (conn == null) return;
        try { await conn.StopAsync(); } catch { }
        try { await conn.DisposeAsync(); } catch { }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        // Waits at most two seconds, so a dead link cannot hold up the exit.
        try { _ = _conn?.DisposeAsync().AsTask().Wait(2000); } catch { }
        _conn = null;
    }

    /// <summary>Reconnect delays 0, 2, 5, 10 s, then every 30 s, without end.</summary>
    private sealed class EndlessRetryPolicy : IRetryPolicy
    {
        private static readonly int[] Seconds = { 0, 2, 5, 10, 30 };

        public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
            TimeSpan.FromSeconds(Seconds[(int)Math.Min(retryContext.PreviousRetryCount, Seconds.Length - 1)]);
    }
}
