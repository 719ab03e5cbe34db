/*
 * Hands the current sign-in context (site URL, machine name, worker id, Windows user and session)
 * to the lock-screen control component, so that it can reach the account server for this machine
 * while the desktop is locked. The component is a separate program; it listens on a local named
 * pipe and answers each JSON line with one JSON line. No tokens are passed. When the component is
 * not running the push fails quietly and is tried again the next time remote desktop is turned on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    public static class RemoteLoginContextBridge
    {
        public const string PipeName = "ClerkBit.LockService.LoginContext";

        /// <summary>True when the component took the context ({"ok":true}).</summary>
        public static async Task<bool> PushAsync(string siteUrl)
        {
            var line = JsonSerializer.Serialize(new
            {
                t = "login-context",
                siteUrl = (siteUrl ?? "").TrimEnd('/'),
                machineName = ConfigService.ReportMachineName ?? Environment.MachineName,
                workerId = ConfigService.WorkerId,
                userName = Environment.UserName,
                sessionId = Process.GetCurrentProcess().SessionId,
            });
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(2000);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
                await writer.WriteLineAsync(line);
                var answer = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
                var ok = JsonNode.Parse(answer ?? "{}")?["ok"]?.GetValue<bool>() ?? false;
                LogService.Info("[rd] login context pushed ok=" + ok);
                return ok;
            }
            catch (Exception ex)
            {
                LogService.Debug("[rd] login context push failed: " + ex.Message);
                return false;
            }
        }
    }
}
