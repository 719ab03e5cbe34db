/*
 * Numbers of the remote-desktop wire format that both ends of this client share: the message
 * kinds in a frame header's type byte, the header flag bits, and the control commands.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    /// <summary>Type byte of a frame header.</summary>
    public static class RdKind
    {
        // Host → viewer: screen and status.
        public const byte Full = 0x01;
        public const byte Tiles = 0x02;
        public const byte Monitors = 0x04;
        public const byte Stats = 0x05;
        public const byte Idle = 0x06;

        // Viewer → host: input.
        public const byte MouseMove = 0x10;
        public const byte MouseButton = 0x11;
        public const byte Wheel = 0x12;
        public const byte Key = 0x13;
        public const byte Text = 0x14;
        public const byte Unlock = 0x15;
        public const byte RecvReport = 0x17;

        // Both ways.
        public const byte Ping = 0x20;
        public const byte Pong = 0x21;
        public const byte Ctrl = 0x30;
        public const byte Error = 0x3F;
    }

    /// <summary>
    /// Flag bits of a frame header. Bit value 1 is taken by RdProtocol: it marks a fragment that
    /// more fragments follow.
    /// </summary>
    public static class RdFlags
    {
        public const byte KeyFrame = 0x02;
    }

    /// <summary>Command byte of an RdKind.Ctrl message.</summary>
    public static class RdCtrlCmd
    {
        /// <summary>The host's answer to an unlock request, RdUnlockResult as JSON.</summary>
        public const byte Unlock = 12;
    }
}
