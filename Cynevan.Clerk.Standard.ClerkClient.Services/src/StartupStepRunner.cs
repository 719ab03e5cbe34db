/*
 * Runs numbered startup steps, reporting each step's state through a caller-supplied callback and
 * keeping every step visible for at least a randomly chosen minimum time. RunAsync reports
 * "running", times the work and turns any exception into an "error" state with the message as
 * detail. It then pads to that step's minimum and reports "done" or "error". RunGatedAsync first
 * waits on a shared gate task and may mark the step "skipped" instead; StartupSteps supplies the
 * indices and labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class StartupStepRunner
{
    private readonly Func<int, string, string, Task> _setStep;
    private readonly Action<string>? _log;
    private readonly string _logTag;
    /// <summary>
    /// One minimum duration per step index, drawn once in the constructor, so a step keeps the same
    /// target for the runner's lifetime.
    /// </summary>
    private readonly int[] _minDelayMs;
    private readonly Random _random = new();

    public StartupStepRunner(
        Func<int, string, string, Task> setStep,
        string logTag = "Start",
        Action<string>? log = null,
        int minDelayMin = 300,
        int minDelayMax = 701,
        int count = StartupSteps.Count)
    {
        _setStep = setStep ?? throw new ArgumentNullException(nameof(setStep));
        _logTag = logTag ?? "Start";
        _log = log;
        // Random.Next excludes its upper bound, so an empty or inverted range is widened to one
        // value: min 500 and max 400 give max 501, and every step gets exactly 500 ms.
        if (minDelayMax <= minDelayMin)
        {
            minDelayMax = minDelayMin + 1;
        }

        // There is always at least one slot, even when count is zero or negative; indices outside
        // the array get no padding in PadAsync.
        var slots = Math.Max(count, 1);
        _minDelayMs = new int[slots];
        for (var i = 0; i < slots; i++)
        {
            _minDelayMs[i] = _random.Next(minDelayMin, minDelayMax);
        }
    }

    public async Task RunAsync(int index, Func<Task> work)
    {
        await SetStepSafeAsync(index, "running", "");
        var startedTs = Stopwatch.GetTimestamp();
        string? errorDetail = null;

        try
        {
            await work();
        }
        catch (Exception ex)
        {
            // Failures are recorded, not rethrown, so a failing step never stops the caller's
            // later steps.
            errorDetail = ex.Message;
            _log?.Invoke($"[{_logTag}] step{index} failed: {ex.Message}");
        }

        // Example: the work took 120 ms and this step's minimum is 450 ms, so PadAsync waits 330
        // ms before the final state is reported.
        await PadAsync(index, startedTs);
        await SetStepSafeAsync(index, errorDetail == null ? "done" : "error", errorDetail ?? "");
        _log?.Invoke($"[{_logTag}] step{index} {(errorDetail == null ? "done" : "error")} @{ElapsedMs(startedTs)}ms");
    }

    public async Task RunGatedAsync(int index, Task gate, Func<bool>? isReady, Func<Task> work)
    {
        // A failure of the gate itself is ignored; isReady alone decides, and a null isReady
        // always lets the work run.
        try
        {
            await gate;
        }
        catch
        {
        }

        if (isReady != null && !isReady())
        {
            await SetStepSafeAsync(index, "skipped", "");
            _log?.Invoke($"[{_logTag}] step{index} skipped (server not ready)");
            return;
        }

        await RunAsync(index, work);
    }

    /// <summary>
    /// Swallows exceptions from the state callback, so a reporting failure cannot abort a step or
    /// hide its outcome.
    /// </summary>
    private async Task SetStepSafeAsync(int index, string state, string detail)
    {
        try
        {
            await _setStep(index, state, detail);
        }
        catch
        {
        }
    }

    private async Task PadAsync(int index, long startedTs)
    {
        var elapsed = ElapsedMs(startedTs);
        var target = index >= 0 && index < _minDelayMs.Length ? _minDelayMs[index] : 0;
        var remaining = target - elapsed;
        if (remaining > 0)
        {
            await Task.Delay((int)remaining);
        }
    }

    private static long ElapsedMs(long startedTs)
    {
        // Converts Stopwatch ticks to whole milliseconds, truncating.
        return (Stopwatch.GetTimestamp() - startedTs) * 1000 / Stopwatch.Frequency;
    }
}

public static class StartupSteps
{
    public const int RegisterCloud = 0;
    public const int LoadLlmConfigs = 1;
    public const int LoadSkills = 2;
    public const int StartServer = 3;
    public const int RestoreSession = 4;
    public const int ReconcileTaskSessions = 5;
    public const int LoadSessions = 6;
    public const int WaitModels = 7;
    public const int Count = 8;
    /// <summary>
    /// Steps from this index on depend on the local server, and their entries in All carry an
    /// initial waiting detail.
    /// </summary>
    public const int FirstServerDependent = 4;

    public static IReadOnlyList<(string label, string? detail)> All { get; } = new (string, string?)[]
    {
        ("注册到 Clerk 云端", null),
        ("加载可用的 AI 大模型", null),
        ("加载可用的 Skill 列表", null),
        ("准备运行环境并启动本地 clerkbit-server", null),
        ("还原上次会话", "等待本地 Server 就绪…"),
        ("同步任务会话归属", "等待本地 Server 就绪…"),
        ("加载会话列表", "等待本地 Server 就绪…"),
        ("等待模型列表就绪", "等待本地 Server 就绪…"),
    };
}
