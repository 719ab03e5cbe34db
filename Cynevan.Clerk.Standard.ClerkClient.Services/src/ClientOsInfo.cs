/*
 * One line describing this machine's operating system, reported with the task worker's
 * registration and heartbeats, e.g. "Microsoft Windows 10.0.22631 (X64)".
 */
using System.Runtime.InteropServices;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class ClientOsInfo
{
    public static string Describe() =>
        RuntimeInformation.OSDescription.Trim() + " (" + RuntimeInformation.OSArchitecture + ")";
}
