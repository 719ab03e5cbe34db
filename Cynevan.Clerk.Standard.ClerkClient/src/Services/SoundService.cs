/*
 * Plays short synthesized alert sounds for four events, checking the configuration switches on
 * every call. GetWav builds a kind's WAV bytes on first request. BuildMelody turns (frequency,
 * duration) notes into 16-bit samples shaped by Envelope, and BuildWav wraps them in a RIFF
 * header. Playback runs on a thread-pool thread so callers never wait, and every failure is
 * swallowed.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Threading;

/// <summary>关键节点提示音：AI 答完、等你回答、权限确认、出错四种，按配置里的开关启停。
/// 音色（Bell/Flute/Buzz）在内存中合成 44.1kHz/16bit/mono WAV，每种只合成一次并缓存。</summary>
public static class SoundService
{
    /// <summary>
    /// Guards Cache; synthesis runs inside the lock, so two first calls for the same kind produce a
    /// single array.
    /// </summary>
    private static readonly object Gate = new object();
    private static readonly Dictionary<SoundKind, byte[]> Cache = new Dictionary<SoundKind, byte[]>();

    /// <summary>异步播放对应 kind 的提示音；关闭声音或该类型未启用时静默。</summary>
    public static void Play(SoundKind kind)
    {
        try
        {
            if (!ConfigService.SoundEnabled) return;
            if (kind == SoundKind.Done && !ConfigService.SoundOnDone) return;
            if (kind == SoundKind.Question && !ConfigService.SoundOnQuestion) return;
            if (kind == SoundKind.Permission && !ConfigService.SoundOnPermission) return;
            if (kind == SoundKind.Error && !ConfigService.SoundOnError) return;
            var wav = GetWav(kind);
            // Each play wraps the cached array in its own MemoryStream, so overlapping plays keep
            // separate read positions; PlaySync blocks only the pool thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { using var ms = new MemoryStream(wav); using var player = new SoundPlayer(ms); player.PlaySync(); } catch { }
            });
        }
        catch { }
    }

    internal static byte[] GetWav(SoundKind kind)
    {
        lock (Gate)
        {
            if (Cache.TryGetValue(kind, out var wav)) return wav;   // 内存缓存：每种只合成一次
            // Any kind not listed falls back to a single 700 Hz flute note of 160 ms.
            var bytes = kind switch
            {
                SoundKind.Done => BuildMelody(Timbre.Bell, 18, (523.25, 110), (659.25, 110), (783.99, 190)),   // C5-E5-G5 Bell 大三和弦上行
                // Question：Flute E5-A5 上扬
                SoundKind.Question => BuildMelody(Timbre.Flute, 22, (659.25, 150), (880, 280)),
                // Permission：Flute E5-A5 上扬
                SoundKind.Permission => BuildMelody(Timbre.Flute, 22, (659.25, 150), (880, 280)),
                // Error：Buzz E4-C4 下行（329.63/261.63 Hz）
                SoundKind.Error => BuildMelody(Timbre.Buzz, 16, (329.63, 180), (261.63, 300)),
                _ => BuildMelody(Timbre.Flute, 20, (700, 160)),
            };
            Cache[kind] = bytes;
            return bytes;
        }
    }

    private enum Timbre { Bell, Flute, Buzz }

    /// <summary>按 (Hz, 毫秒) 序列合成旋律，音符之间插入 gapMs 毫秒静音。</summary>
    private static byte[] BuildMelody(Timbre timbre, int gapMs, params (double hz, int ms)[] notes)
    {
        var samples = new List<short>();
        for (int ni = 0; ni < notes.Length; ni++)
        {
            var (hz, ms) = notes[ni];
            // At 44100 samples per second, a 110 ms note gives 44100*110/1000 = 4851 samples;
            // Math.Max keeps at least one.
            int count = Math.Max(1, 44100 * ms / 1000);
            for (int i = 0; i < count; i++)
            {
                // Time restarts at zero for each note, so every note starts at phase zero.
                double t = i / 44100.0;
                double phase = 2 * Math.PI * hz * t;
                double v;
                switch (timbre)
                {
                    case Timbre.Bell:   // 基频 + 2、3 次谐波
                        v = Math.Sin(phase) + 0.35 * Math.Sin(2 * phase) + 0.15 * Math.Sin(3 * phase);
                        break;
                    case Timbre.Flute:  // 5.5Hz 轻微颤音 + 2 次谐波
                        // The flute pitch wobbles by ±0.6% at 5.5 Hz because the phase is scaled
                        // by this factor.
                        double str = 1.0 + 0.006 * Math.Sin(2 * Math.PI * 5.5 * t);
                        v = Math.Sin(phase * str) + 0.12 * Math.Sin(2 * phase);
                        break;
                    default:            // Buzz：基频 + 3、5 次奇次谐波
                        v = Math.Sin(phase) + 0.5 * Math.Sin(3 * phase) + 0.25 * Math.Sin(5 * phase);
                        break;
                }
                // The 9000 scale keeps the largest possible sum inside the short range: Buzz peaks
                // at 1.75*9000 = 15750 and Bell at 1.5*9000 = 13500, both under 32767.
                samples.Add((short)(v * Envelope(timbre, i, count) * 9000));
            }
            // Silence goes only between notes, never after the last one; an 18 ms gap is 793 zero
            // samples.
            if (gapMs > 0 && ni < notes.Length - 1)
            {
                int gap = 44100 * gapMs / 1000;
                for (int i = 0; i < gap; i++) samples.Add(0);
            }
        }
        return BuildWav(samples);
    }

    /// <summary>起音缓启动 + 按音色衰减或收尾。</summary>
    private static double Envelope(Timbre timbre, int i, int count)
    {
        // After truncation the attack is 176 samples for Bell and Buzz and 661 for Flute.
        int attack = Math.Max(1, (int)(44100 * (timbre == Timbre.Flute ? 0.015 : 0.004)));
        double atk = i < attack ? (double)i / attack : 1.0;   // 起音：Bell/Buzz 缓启动 4ms，Flute 15ms
        double rel;
        switch (timbre)
        {
            // Bell falls to about e^-4.5, roughly 1.1% of full level, by the note's end; Buzz
            // below decays more slowly, to about 8%.
            case Timbre.Bell: rel = Math.Exp(-4.5 * i / count); break;
            case Timbre.Flute:
                int release = Math.Max(1, (int)(44100 * 0.050));
                // Flute holds full level until the last 2205 samples (50 ms), then ramps down
                // linearly to near zero at the final sample.
                rel = i > count - release ? (double)(count - i) / release : 1.0;
                break;
            default: rel = Math.Exp(-2.5 * i / count); break;     // Buzz 指数衰减
        }
        return atk * rel;
    }

    private static byte[] BuildWav(List<short> samples)
    {
        // 小端 16 位有符号数
        var data = new byte[samples.Count * 2];
        for (int i = 0; i < samples.Count; i++)
        {
            data[i * 2] = (byte)(samples[i] & 0xff);
            data[i * 2 + 1] = (byte)((samples[i] >> 8) & 0xff);
        }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // RIFF 头（44 字节）：fmt 块后直接跟 data 块
        WriteAscii(w, "RIFF"); w.Write(36 + data.Length);
        WriteAscii(w, "WAVE");
        // Format 1 is PCM with one channel; the byte rate of 88200 and block align of 2 follow
        // from 16-bit mono at 44100 Hz.
        WriteAscii(w, "fmt "); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(44100); w.Write(44100 * 2); w.Write((short)2); w.Write((short)16);
        WriteAscii(w, "data"); w.Write(data.Length);
        w.Write(data);
        return ms.ToArray();
    }

    private static void WriteAscii(BinaryWriter w, string s) => w.Write(System.Text.Encoding.ASCII.GetBytes(s));
}
