/*
 * Decides whether a silent session should be reclaimed. A session waiting on the user is never
 * reclaimed. Otherwise its silence is compared with 90 seconds, or with 10 minutes (600 seconds)
 * while a tool runs.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// 停滞判定：等待用户时不回收；工具运行中按较长的静默上限判断，否则按 SSE 静默上限判断。
/// </summary>
public static class StallPolicy
{
    public const int SseSilenceSeconds = 90;
    public const int ToolSilenceMinutes = 10;

    public static int SilenceLimitSeconds(bool toolRunning)
    {
        return toolRunning ? ToolSilenceMinutes * 60 : SseSilenceSeconds;
    }

    public static StallVerdict Decide(bool waitingForUser, bool toolRunning, double silentSeconds)
    {
        if (waitingForUser) return StallVerdict.Wait;
        // The negated >= turns a NaN silence into Wait. Exactly at the limit, such as 90.0 seconds
        // with no tool running, the result is Reclaim.
        if (!(silentSeconds >= SilenceLimitSeconds(toolRunning))) return StallVerdict.Wait;
        return StallVerdict.Reclaim;
    }

    public static bool IsReclaim(bool waitingForUser, bool toolRunning, double silentSeconds)
        => Decide(waitingForUser, toolRunning, silentSeconds) == StallVerdict.Reclaim;

    /// <summary>
    /// Picks the text only from toolRunning and does not check whether a reclaim was actually
    /// decided.
    /// </summary>
    public static string Reason(bool toolRunning)
    {
        return toolRunning
            ? $"工具超过 {ToolSilenceMinutes} 分钟没有输出"
            : $"SSE 静默超过 {SseSilenceSeconds} 秒";
    }
}
