/*
 * Holds data for a server release package: size, version, URL, SHA-256 text, release notes and
 * minimum client version, with every string defaulting to empty.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>
    /// Describes a server release package.
    /// </summary>
    public class ServerReleaseInfo
    {
        public long Size { get; set; }

        public string Version { get; set; } = "";

        public string Url { get; set; } = "";

        public string Sha256 { get; set; } = "";

        public string ReleaseNotes { get; set; } = "";

        public string MinClientVersion { get; set; } = "";
    }
}
