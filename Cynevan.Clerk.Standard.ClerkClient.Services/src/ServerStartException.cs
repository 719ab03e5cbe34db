/*
 * Why the local agent server did not come up: the executable is missing, it could not be
 * launched, its port was taken (the one case the start retries on a fresh port), it exited early,
 * or it never answered the health check in time. Diagnostics carries the tail of its output.
 */
using System;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public enum ServerStartFailureKind
{
    ExeMissing,
    LaunchFailed,
    PortInUse,
    Exited,
    Timeout,
}

public sealed class ServerStartException : Exception
{
    public ServerStartFailureKind Kind { get; }
    public int Port { get; }
    /// <summary>Command line, exit code and the last lines the server printed.</summary>
    public string Diagnostics { get; }

    public ServerStartException(ServerStartFailureKind kind, int port, string message, string diagnostics, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
        Port = port;
        Diagnostics = diagnostics ?? "";
    }
}
