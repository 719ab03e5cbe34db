/*
 * Writes the client's own log to one file per day and lets a viewer panel list and read that file
 * and other known log files. Every write runs under one lock. Each message is flattened to a
 * single line, filtered by a minimum level, checked against the previously written line for
 * repeats, and then appended. When a file reaches its size limit, it is rolled into time-stamped
 * copies, and only a few copies are kept. Info lines that the level filters out go into a bounded
 * buffer of recent context, which is written just before an Error. Writing swallows every failure,
 * so logging never throws into the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public static class LogService
    {
        #region 滚动 + 降噪
        /// <summary>
        /// Size limit of the active file, counted in UTF-8 bytes including newlines; going past it
        /// makes Append call Roll first.
        /// </summary>
        private const long MaxFileBytes = 10L * 1024 * 1024;
        /// <summary>
        /// Number of rolled copies Roll keeps per day; older ones are deleted.
        /// </summary>
        private const int MaxRolls = 5;
        /// <summary>
        /// Upper bound of filtered Info lines kept for context; the oldest is dropped first.
        /// </summary>
        private const int ContextCapacity = 200;
        /// <summary>
        /// Characters kept per flattened message before it is cut and an ellipsis is added.
        /// </summary>
        private const int MaxLineChars = 4000;
        /// <summary>
        /// Guards every static field below and the file append, so lines written through this class
        /// do not interleave.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// A line with the same level and text as the last written one, inside this window, only
        /// increments the repeat counter.
        /// </summary>
        private static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Context is flushed only for the first Error or one arriving more than this span after
        /// the latest Error.
        /// </summary>
        private static readonly TimeSpan ContextCooldown = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Active path and its byte size are cached so Append does not query the file on every
        /// write; the empty path and -1 force a lookup on first use.
        /// </summary>
        private static string _curPath = "";
        private static long _curSize = -1;
        private static readonly Queue<string> Context = new Queue<string>();
        /// <summary>
        /// Repeat suppression state; the key is the level plus the flattened text.
        /// </summary>
        private static string _lastKey = "";
        private static DateTime _lastAt = DateTime.MinValue;
        /// <summary>
        /// Time of the latest Error of any text; null until the first one.
        /// </summary>
        private static DateTime? _lastErrorAt;
        private static int _repeat;
        #endregion

        #region 路径 / 层级
        /// <summary>
        /// When set, replaces LogsDir for writing, listing and resolving client logs.
        /// </summary>
        public static string LogDirOverride { get; set; }

        public static string LogsDirEffective => LogDirOverride ?? LogsDir;

        public static string LogsDir => System.IO.Path.Combine(ConfigService.HomeDir, "logs");

        /// <summary>
        /// Temp directory plus the last segment of the app root path; List and Resolve look there
        /// for server stdout and stderr logs.
        /// </summary>
        public static string ServerLogDir =>
            System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                System.IO.Path.GetFileName(ClerkServices.AppPaths.RootDir));

        /// <summary>
        /// Cached minimum level; null means it is resolved again on next use.
        /// </summary>
        private static LogLevel? _minLevel;

        public static LogLevel MinLevel
        {
            get { lock (Gate) { return _minLevel ?? (_minLevel = ResolveLevel()).Value; } }
            set { lock (Gate) { _minLevel = value; } }
        }

        /// <summary>
        /// Makes the next write or MinLevel read run ResolveLevel again, picking up a changed
        /// environment variable or setting.
        /// </summary>
        public static void ReloadLevel() { lock (Gate) { _minLevel = null; } }

        /// <summary>
        /// A greater level value counts as more verbose: a level passes when it is not above the
        /// minimum, the same test WriteAt uses.
        /// </summary>
        public static bool IsEnabled(LogLevel level) => level <= MinLevel;

        /// <summary>
        /// Local calendar day in the name; Append calls this on every write, so output moves to a
        /// new file when the day changes.
        /// </summary>
        public static string DailyPath(DateTime? when = null) =>
            System.IO.Path.Combine(LogsDirEffective, $"clerk-{when ?? DateTime.Now:yyyyMMdd}.log");
        #endregion

        #region 写日志
        /// <summary>
        /// Write is the same as Info; with the default Warn level such lines reach disk only as
        /// context before an Error.
        /// </summary>
        public static void Write(string message) => WriteAt(LogLevel.Info, message);
        public static void Info(string message) => WriteAt(LogLevel.Info, message);
        public static void Warn(string message) => WriteAt(LogLevel.Warn, message);
        public static void Error(string message) => WriteAt(LogLevel.Error, message);
        public static void Debug(string message) => WriteAt(LogLevel.Debug, message);

        private static void WriteAt(LogLevel level, string message)
        {
            try
            {
                // Null or blank messages leave all state untouched.
                if (string.IsNullOrWhiteSpace(message)) return;
                var text = Flatten(message);
                var now = DateTime.Now;

                lock (Gate)
                {
                    var min = _minLevel ?? (_minLevel = ResolveLevel()).Value;
                    if (level > min)
                    {
                        // Filtered Info lines are kept for context; filtered Debug lines are
                        // discarded.
                        if (level == LogLevel.Info) BufferContext(now, text);
                        return;
                    }

                    if (level == LogLevel.Error)
                    {
                        // Context is flushed before the error line so it precedes it in the file,
                        // even when that error is then suppressed as a repeat.
                        if (_lastErrorAt == null || now - _lastErrorAt.Value > ContextCooldown) FlushContext();
                    }
                    // Set on every Error, so errors arriving less than ContextCooldown apart keep
                    // later context unflushed while the buffer keeps cycling.
                    if (level == LogLevel.Error) _lastErrorAt = now;

                    var key = level + "|" + text;
                    // _lastAt is not moved on a repeat. A warning logged every minute is written
                    // at minute 0 and suppressed at minutes 1 to 4. At minute 5, now minus _lastAt
                    // equals the window, so the warning is written again.
                    if (key == _lastKey && now - _lastAt < RepeatWindow) { _repeat++; return; }
                    // In that minute-5 case _repeat is 4, so the line carries a count of 5: the
                    // suppressed copies plus this one.
                    var suffix = (key == _lastKey && _repeat > 0) ? $"（重复 {_repeat + 1} 次）" : "";
                    _lastKey = key; _lastAt = now; _repeat = 0;

                    Append(FormatLine(now, level, text + suffix));
                }
            }
            catch { }
        }

        private static void BufferContext(DateTime now, string text)
        {
            try
            {
                while (Context.Count >= ContextCapacity) Context.Dequeue();
                // Formatted now, so buffered lines keep their original timestamps when flushed
                // later.
                Context.Enqueue(FormatLine(now, LogLevel.Info, text));
            }
            catch { }
        }

        private static void FlushContext()
        {
            try
            {
                if (Context.Count == 0) return;
                var sb = new StringBuilder();
                // All buffered lines go out as one block and the queue is emptied, so each is
                // written at most once.
                foreach (var line in Context) sb.Append(line).Append(Environment.NewLine);
                Context.Clear();
                // Trailing newline trimmed because Append adds one.
                Append(sb.ToString().TrimEnd('\r', '\n'));
            }
            catch { }
        }

        private static void Append(string block)
        {
            try
            {
                // Called on each append, so a deleted directory is recreated.
                Directory.CreateDirectory(LogsDirEffective);
                var path = DailyPath();
                // A new day or a changed override gives a new path; the size is then read from any
                // existing file so a restart keeps counting toward the limit.
                if (!string.Equals(path, _curPath, StringComparison.OrdinalIgnoreCase))
                {
                    _curPath = path;
                    _curSize = File.Exists(path) ? new FileInfo(path).Length : 0;
                }

                var bytes = block + Environment.NewLine;
                var byteCount = Encoding.UTF8.GetByteCount(bytes);
                // At 10,485,700 bytes, a 100-byte line would reach 10,485,800, which is over the
                // 10,485,760 limit. The file is rolled and the line starts a new file.
                if (_curSize + byteCount > MaxFileBytes) { Roll(path); _curSize = 0; }

                // Up to five attempts, 20 ms apart, when the file is held elsewhere; if all fail
                // the block is lost and _curSize is unchanged.
                for (var i = 0; i < 5; i++)
                {
                    try
                    {
                        // ReadWrite sharing lets ReadTail and other processes keep the file open;
                        // UTF8Encoding(false) writes no byte order mark.
                        using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
                        {
                            sw.Write(bytes);
                        }
                        _curSize += byteCount;
                        return;
                    }
                    catch (IOException) { Thread.Sleep(20); }
                }
            }
            catch { }
        }

        private static string Flatten(string message)
        {
            // Line endings become LF, then the pieces are trimmed and joined with ⏎ with empty
            // ones skipped: "a\r\n\r\n  b " becomes "a ⏎ b".
            var flat = message.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            if (flat.IndexOf('\n') >= 0)
            {
                var parts = flat.Split('\n');
                var sb = new StringBuilder();
                foreach (var p in parts)
                {
                    var s = p.Trim();
                    if (s.Length == 0) continue;
                    if (sb.Length > 0) sb.Append(" ⏎ ");
                    sb.Append(s);
                }
                flat = sb.ToString();
            }
            // Applied after joining, so a 5000-character result keeps its first 4000 characters
            // plus the ellipsis.
            return flat.Length <= MaxLineChars ? flat : flat.Substring(0, MaxLineChars) + "…";
        }

        /// <summary>
        /// Lines carry only the time of day; the date is in the file name.
        /// </summary>
        private static string FormatLine(DateTime now, LogLevel level, string text) =>
            $"{now:HH:mm:ss.fff} [{Tag(level)}] {text}";

        private static string Tag(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Error: return "E";
                case LogLevel.Warn: return "W";
                case LogLevel.Info: return "I";
                default: return "D";
            }
        }

        private static LogLevel ResolveLevel()
        {
            // The environment variable wins over the configured setting; config errors are
            // ignored; with neither, the level is Warn.
            if (TryParseLevel(Environment.GetEnvironmentVariable("CLERK_LOG_LEVEL"), out var env)) return env;
            try
            {
                if (TryParseLevel(ConfigService.LogLevelSetting, out var fromConfig)) return fromConfig;
            }
            catch { }
            return LogLevel.Warn;
        }

        public static bool TryParseLevel(string text, out LogLevel level)
        {
            // level is Warn whenever false is returned; matching ignores case and surrounding
            // spaces.
            level = LogLevel.Warn;
            if (string.IsNullOrWhiteSpace(text)) return false;
            switch (text.Trim().ToUpperInvariant())
            {
                case "ERROR": case "ERR": level = LogLevel.Error; return true;
                case "WARN": case "WARNING": level = LogLevel.Warn; return true;
                case "INFO": level = LogLevel.Info; return true;
                case "DEBUG": case "TRACE": level = LogLevel.Debug; return true;
                default: return false;
            }
        }

        private static void Roll(string path)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir)) return;
                var baseName = System.IO.Path.GetFileNameWithoutExtension(path);
                // The active file gets a time-of-day suffix; the next Append recreates the base
                // name.
                var frozen = System.IO.Path.Combine(dir, $"{baseName}.{DateTime.Now:HHmmssfff}.log");
                if (File.Exists(path)) File.Move(path, frozen);

                // Names differ only in the fixed-width time suffix, so descending order is newest
                // first; all beyond MaxRolls are deleted, each delete failing on its own.
                var olds = Directory.GetFiles(dir, baseName + ".*.log").OrderByDescending(f => f).ToList();
                foreach (var extra in olds.Skip(MaxRolls))
                {
                    try { File.Delete(extra); } catch { }
                }
            }
            catch { }
        }

        private static string SizeText(long bytes)
        {
            // 1536 gives 1.5 KB; 3145728 gives 3.0 MB.
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
        }
        #endregion

        #region 日志面板文件枚举 / 读取

        /// <summary>
        /// Each entry's Name is the key Resolve maps back to a path.
        /// </summary>
        public static List<LogFileInfo> List()
        {
            var list = new List<LogFileInfo>();
            // Missing or unreadable files are left out without failing the whole list.
            void Add(string name, string label, string path)
            {
                try
                {
                    if (!File.Exists(path)) return;
                    var fi = new FileInfo(path);
                    list.Add(new LogFileInfo { Name = name, Label = label, Size = fi.Length,
                        SizeText = SizeText(fi.Length), Modified = fi.LastWriteTime });
                }
                catch { }
            }

            try
            {
                var logs = LogsDirEffective;
                if (Directory.Exists(logs))
                {
                    // The pattern also matches rolled copies, whose label keeps the time suffix.
                    foreach (var path in Directory.GetFiles(logs, "clerk-*.log")
                                 .OrderByDescending(File.GetLastWriteTime))
                    {
                        var name = System.IO.Path.GetFileName(path);
                        var label = "客户端日志 " + System.IO.Path.GetFileNameWithoutExtension(name).Replace("clerk-", "");
                        Add(name, label, path);
                    }
                }
            }
            catch { }

            Add("llm.log", "LLM 原始输出", System.IO.Path.Combine(ClerkServices.TempRoot, "clerk-llm.log"));

            try
            {
                Add("opencode.log", "opencode", System.IO.Path.Combine(ConfigService.DataHome, "opencode", "log", "opencode.log"));
            }
            catch { }

            try
            {
                var server = ServerLogDir;
                if (Directory.Exists(server))
                {
                    // Only the newest stdout and newest stderr file are offered.
                    var outs = Directory.GetFiles(server, "serve-*.out.log").OrderByDescending(File.GetLastWriteTime).ToList();
                    var errs = Directory.GetFiles(server, "serve-*.err.log").OrderByDescending(File.GetLastWriteTime).ToList();
                    if (outs.Count > 0) Add(System.IO.Path.GetFileName(outs[0]), "clerkbit-server stdout", outs[0]);
                    if (errs.Count > 0) Add(System.IO.Path.GetFileName(errs[0]), "clerkbit-server stderr", errs[0]);
                }
            }
            catch { }

            return list.OrderByDescending(x => x.Modified).ToList();
        }

        public static string Resolve(string name)
        {
            // Client log names map to the client log directory, the two fixed names to their own
            // locations, and any other name to the server log directory, using only its last path
            // segment.
            if (!string.IsNullOrEmpty(name) && name.StartsWith("clerk-", StringComparison.OrdinalIgnoreCase) &&
                name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                return System.IO.Path.Combine(LogsDirEffective, System.IO.Path.GetFileName(name));
            switch (name)
            {
                case "llm.log": return System.IO.Path.Combine(ClerkServices.TempRoot, "clerk-llm.log");
                case "opencode.log": return System.IO.Path.Combine(ConfigService.DataHome, "opencode", "log", "opencode.log");
                default: return System.IO.Path.Combine(ServerLogDir, System.IO.Path.GetFileName(name));
            }
        }

        public static string ReadTail(string path, int maxLines)
        {
            try
            {
                if (!File.Exists(path)) return "(文件不存在)";
                // Delete sharing lets Roll rename the file while it is open here.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var len = fs.Length;
                    // Reads at most the last 4 MiB; the line limit is applied afterwards.
                    var start = Math.Max(0, len - 4L * 1024 * 1024);
                    fs.Seek(start, SeekOrigin.Begin);
                    var buf = new byte[len - start];
                    var got = 0;
                    while (got < buf.Length)
                    {
                        var n = fs.Read(buf, got, buf.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    var text = Encoding.UTF8.GetString(buf, 0, got);
                    // Starting mid-file, the first line may be partial, even mid-character, so
                    // everything up to the first newline is dropped.
                    if (start > 0)
                    {
                        var nl = text.IndexOf('\n');
                        text = nl >= 0 ? text.Substring(nl + 1) : "";
                    }
                    var lines = text.Replace("\r\n", "\n").Split('\n');
                    // A trailing newline leaves an empty last element that would otherwise count
                    // as a line.
                    if (lines.Length > 0 && lines[lines.Length - 1].Length == 0)
                        lines = lines.Take(lines.Length - 1).ToArray();
                    var tail = lines.Length <= maxLines ? lines : lines.Skip(lines.Length - maxLines);
                    // A maxLines of zero or less gives the empty placeholder; missing files and
                    // read errors also return text instead of throwing.
                    return tail.Any() ? string.Join(Environment.NewLine, tail) : "(空)";
                }
            }
            catch (Exception ex) { return "(读取失败: " + ex.Message + ")"; }
        }
        #endregion
    }
}
