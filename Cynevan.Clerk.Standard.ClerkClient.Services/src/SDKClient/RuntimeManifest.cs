/*
 * The runtime release manifest as the release site serves it: an optional auto-download policy and
 * one release entry per runtime kind (version, zip URL, SHA-256, size, the lowest acceptable system
 * version, and for Python the get-pip script with its checksum). RuntimeProvisioner parses it.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.SDKClient;

public sealed class RuntimeManifest
{
    /// <summary>Server policy for automatic runtime downloads; null leaves the local setting.</summary>
    public bool? AutoDownload { get; set; }
    public RuntimeReleaseInfo Node { get; set; }
    public RuntimeReleaseInfo Python { get; set; }
}

public sealed class RuntimeReleaseInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string MinSystemVersion { get; set; } = "";
    public string GetPipUrl { get; set; }
    public string GetPipSha256 { get; set; }
}
