/*
 * Keeps remote file access inside workspace folders. ResolveRoot decides which root a request may
 * use: the session's own root, or one that appears in the allowed list once both are normalized.
 * ResolvePath then turns a relative path under that root into a full path. It refuses any path
 * that leaves the root or passes through an existing junction or symbolic link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.Remote
{
    /// <summary>
    /// 远程浏览用的文件系统枚举 —— 按「必须绑定打开工作区」原则：
    /// 远程文件看到和编辑的就是 Clerk M 号里那份解压文件。RemoteControlService（主进程）和
    /// ClerkClientPlugin（Android 插件）共用这一实现，两端口径一致。
    /// </summary>
    public static class RemoteWorkspaceFs
    {
        /// <summary>拼出稳定 key：root|子目录|文件名。</summary>
        public static string Key(string root, string relPath, string name = null)
            => root + "|" + relPath + (name == null ? "" : "|" + name);

        /// <summary>归一绝对路径；空路径没有工作区语义，不能退成进程当前目录。</summary>
        public static string Normalize(string path)
        {
            // An empty or whitespace path makes Path.GetFullPath throw instead of resolving to the
            // current directory. For example, "D:/work/" becomes "D:\work", while "C:\" is trimmed
            // to "C:" and gets its separator back below.
            var full = Path.GetFullPath((path ?? "").Trim()
                .Replace('/', Path.DirectorySeparatorChar))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // 盘符根（如 "C:"）补回分隔符，保持指向根目录
            if (full.Length != 2 || full[1] != ':') return full;
            return full + Path.DirectorySeparatorChar;
        }

        /// <summary>解析文件管理请求实际要访问的工作区根目录：空值=会话绑定根，非空=显式的并行根（须已登记）。</summary>
        public static string ResolveRoot(string requestedRoot, string currentRoot, IEnumerable<string> allowedRoots)
        {
            // currentRoot is normalized first, so an empty current root throws here before any
            // requested root is examined.
            var current = Normalize(currentRoot ?? "");
            var requested = (requestedRoot ?? "").Trim();
            // An empty request means the session's bound root.
            if (requested.Length == 0) return current;
            string normalized;
            try { normalized = Normalize(requested); }
            catch (Exception) { throw new InvalidOperationException("访问被拒绝：工作区路径无效。"); }
            // Comparisons ignore case, so "c:\WS" and "C:\ws" name the same root.
            if (string.Equals(normalized, current, StringComparison.OrdinalIgnoreCase)) return current;
            foreach (var root in allowedRoots ?? Enumerable.Empty<string>())
            {
                // Blank or unparsable entries in the allowed list are skipped rather than failing
                // the whole lookup.
                if (string.IsNullOrWhiteSpace(root)) continue;
                string allowedRoot;
                try { allowedRoot = Normalize(root); }
                catch { continue; }
                // The normalized allowed entry is returned, not the caller's spelling of it.
                if (string.Equals(allowedRoot, normalized, StringComparison.OrdinalIgnoreCase)) return allowedRoot;
            }
            throw new InvalidOperationException("访问被拒绝：该目录不在被控端的工作区清单里。");
        }

        /// <summary>相对路径解析成绝对路径，并拦截越界/符号链接（传入的 root 是原始目录或 M 号工作区均可）。</summary>
        public static string ResolvePath(string root, string relPath)
        {
            if (string.IsNullOrWhiteSpace(root))
                throw new InvalidOperationException("访问被拒绝：工作区为空。");
            var fullRoot = Path.GetFullPath(root);
            // Both slash styles are accepted and a leading slash is dropped, so "/a/b" is read
            // relative to the root rather than as an absolute path.
            var rel = (relPath ?? "").Trim().Replace('\\', '/');
            if (rel.StartsWith("/", StringComparison.Ordinal)) rel = rel.TrimStart('/');
            var full = Path.GetFullPath(Path.Combine(fullRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling such as "C:\ws2" from passing as inside
            // "C:\ws". For example, root "C:\ws" with "../x" resolves to "C:\x", which matches
            // neither test and is refused.
            var rootPrefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (!full.Equals(fullRoot, comparison)
                && !full.StartsWith(rootPrefix, comparison))
                throw new InvalidOperationException("访问被拒绝：路径超出工作区范围。");

            // 节点还存在时逐级拒绝 Windows 目录联接 / POSIX 符号链接越界；删除/创建目标这种尚不存在的节点不参与判断。
            var probe = fullRoot;
            // Walks each segment below the root in turn: for "a\b\c.txt" it checks root\a, then
            // root\a\b, then the file.
            foreach (var segment in full.Substring(fullRoot.Length)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                    StringSplitOptions.RemoveEmptyEntries))
            {
                probe = Path.Combine(probe, segment);
                // The walk stops at the first segment that doesn't exist, since nothing below it
                // can exist either. A file or folder about to be created therefore passes this
                // check.
                if (!File.Exists(probe) && !Directory.Exists(probe)) break;
                if ((File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("访问被拒绝：工作区路径包含符号链接。");
            }
            return full;
        }
    }
}
