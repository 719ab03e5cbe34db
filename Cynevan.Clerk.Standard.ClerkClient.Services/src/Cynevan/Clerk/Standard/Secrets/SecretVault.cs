/*
 * Stores labelled second-step login secrets in one JSON file, and encrypts each secret through the
 * registered platform protector. Every lookup or change reads the whole file again, and every
 * change rewrites it through a temporary file, so no state is kept between calls. Callers run
 * plaintext through Protect to get the stored cipher text, and Unprotect turns an item's cipher
 * text back into plaintext; Save itself never encrypts anything. Labels always match by ordinal
 * comparison that ignores case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Cynevan.Clerk.Standard.ClerkClient;
// 本类的 Path 属性会遮蔽 System.IO.Path，故用别名。
using IOPath = System.IO.Path;

namespace Cynevan.Clerk.Standard.Secrets;

/// <summary>
/// 敏感二次校验信息本地保险柜。
///
/// 条目以 JSON 文件保存，SecretCipher 字段保存 "base64(加密blob)"；
/// 加解密交给平台注册的 ISecretProtector（Windows=DPAPI / Mac=Keychain）。
/// 写盘先写临时文件再替换，避免半写状态。
/// </summary>
public sealed class SecretVault
{
    public string Path { get; }
    public string DirectoryPath { get; }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public SecretVault(string path)
    {
        // The path is resolved against the current directory once, so a later change of working
        // directory does not move the vault. GetDirectoryName returns null for a root path, hence
        // the "." fallback.
        Path = IOPath.GetFullPath(path);
        DirectoryPath = IOPath.GetDirectoryName(Path) ?? ".";
        Directory.CreateDirectory(DirectoryPath);
    }

    public SecretVaultFile Load()
    {
        // A missing, unreadable or malformed file gives an empty vault, not an exception.
        try
        {
            return LoadForWrite();
        }
        catch
        {
            return new SecretVaultFile();
        }
    }

    public void Save(SecretVaultFile file)
    {
        var json = JsonSerializer.Serialize(file, JsonOptions);
        var tmpPath = Path + ".tmp";
        // The temporary file sits beside the target and is written as UTF-8 without a byte order
        // mark.
        File.WriteAllText(tmpPath, json, new UTF8Encoding(false));

        // 原子替换：tmp→path，避免半写状态。
        if (File.Exists(Path))
        {
            try
            {
                // Replace with no backup swaps the new content in and removes the temporary file.
                // If it throws, a copy overwrites the target instead.
                File.Replace(tmpPath, Path, null);
            }
            catch
            {
                File.Copy(tmpPath, Path, true);
                try { File.Delete(tmpPath); } catch { }
            }
        }
        else
        {
            File.Move(tmpPath, Path);
        }
    }

    public SecretVaultItem? Find(string label)
        => Load().Items.FirstOrDefault(x => string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<SecretVaultItem> List()
        => Load().Items;

    private SecretVaultFile LoadForWrite()
    {
        // Read errors propagate here, so a write never starts from a vault that could not be read.
        if (!File.Exists(Path))
            return new SecretVaultFile();

        var json = File.ReadAllText(Path, Encoding.UTF8);
        return JsonSerializer.Deserialize<SecretVaultFile>(json, JsonOptions) ?? new SecretVaultFile();
    }

    public void Upsert(SecretVaultItem item)
    {
        var file = LoadForWrite();
        // Only the first match is replaced. An item labelled "MAIL" overwrites a stored "Mail",
        // and the new item keeps its own casing.
        var idx = file.Items.FindIndex(x => string.Equals(x.Label, item.Label, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0)
            file.Items[idx] = item;
        else
            file.Items.Add(item);

        Save(file);
    }

    public bool Delete(string label)
    {
        var file = Load();
        // RemoveAll drops every case-insensitive match, and the file is rewritten only if
        // something was removed.
        var removed = file.Items.RemoveAll(x => string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase));
        if (removed > 0)
            Save(file);

        return removed > 0;
    }

    public void Touch(string label)
    {
        var file = Load();
        var item = file.Items.FirstOrDefault(x => string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase));
        if (item is null)
            return;

        // "O" writes a round-trip ISO 8601 timestamp with the local offset. An unknown label
        // changes nothing and skips the write.
        item.LastUsedAt = DateTimeOffset.Now.ToString("O");
        Save(file);
    }

    public void MarkNeedsReentry(string label)
    {
        var file = Load();
        var item = file.Items.FirstOrDefault(x => string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase));
        if (item is null)
            return;

        item.NeedsReentry = true;
        item.LastAuthFailureAt = DateTimeOffset.Now.ToString("O");
        Save(file);
    }

    // ========== 机密包装加解密（走 ClerkServices.SecretProtector）==========
    //
    // 未注册 ISecretProtector 时抛 PlatformNotSupportedException。

    /// <summary>把明文机密用平台保护器加密，返回 base64(blob) 字符串。落库的 SecretCipher 字段值。</summary>
    public static string Protect(string? secret)
    {
        var protector = ClerkServices.SecretProtector
            ?? throw new PlatformNotSupportedException("ISecretProtector 未注册（Windows=DPAPI / Mac=Keychain，见 §1.3）");
        // A null secret is encrypted as an empty string.
        return Convert.ToBase64String(protector.Protect(Encoding.UTF8.GetBytes(secret ?? "")));
    }

    /// <summary>把 item.SecretCipher（base64 blob）用平台保护器解密为明文。</summary>
    public static string Unprotect(SecretVaultItem? item)
    {
        var protector = ClerkServices.SecretProtector
            ?? throw new PlatformNotSupportedException("ISecretProtector 未注册（Windows=DPAPI / Mac=Keychain，见 §1.3）");
        // A null item or missing cipher becomes empty Base64 input. Malformed Base64 throws
        // FormatException.
        var cipherB64 = item?.SecretCipher ?? "";
        return Encoding.UTF8.GetString(protector.Unprotect(Convert.FromBase64String(cipherB64)));
    }
}
