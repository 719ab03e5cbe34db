/*
 * Numbers of the remote-desktop wire format that both ends of this client share: the message
 * kinds in a frame header's type byte (RdKind, also known as RdMsgType), the header flag bits, the
 * control commands (RdControlCmd), and the states the server reports for a remote-desktop session
 * (RdState) and a remote-control session (RemoteSessionState).
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    /// <summary>Type byte of a frame header.</summary>
    public static class RdKind
    {
        // Host → viewer: screen and status.
        public const byte Full = 0x01;
        public const byte Tiles = 0x02;
        /// <summary>Nothing on screen changed; carries no payload, only keeps the stats moving.</summary>
        public const byte FrameKeep = 0x03;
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
        /// <summary>Lift every key and mouse button the viewer holds down; no payload.</summary>
        public const byte ReleaseAll = 0x16;
        public const byte RecvReport = 0x17;

        // Both ways. RemoteDesktopClient answers type 31 itself and drops type 47.
        public const byte Ping = 0x1F;
        public const byte Pong = 0x2F;
        public const byte Ctrl = 0x30;
        public const byte Error = 0x3F;
    }

    /// <summary>The names the view model reads RdKind under.</summary>
    public static class RdMsgType
    {
        public const byte Frame = RdKind.Full;
        public const byte FrameTiles = RdKind.Tiles;
        public const byte FrameKeep = RdKind.FrameKeep;
        public const byte Monitors = RdKind.Monitors;
        public const byte Stats = RdKind.Stats;
        public const byte Control = RdKind.Ctrl;
        public const byte Error = RdKind.Error;
        public const byte ReleaseAll = RdKind.ReleaseAll;
        public const byte MouseMove = RdKind.MouseMove;
        public const byte MouseButton = RdKind.MouseButton;
        public const byte Wheel = RdKind.Wheel;
        public const byte Key = RdKind.Key;
        public const byte Text = RdKind.Text;
        public const byte Unlock = RdKind.Unlock;
    }

    /// <summary>
    /// Flag bits of a frame header. Bit value 1 is taken by RdProtocol: it marks a fragment that
    /// more fragments follow.
    /// </summary>
    public static class RdFlags
    {
        public const byte KeyFrame = 0x02;
    }

    /// <summary>Command byte of an RdKind.Ctrl message; the comment says who sends it.</summary>
    public enum RdControlCmd : byte
    {
        /// <summary>Viewer: send a full frame next.</summary>
        KeyframeRequest = 1,
        /// <summary>Host: remote input paused (arg 1) or resumed (arg 0).</summary>
        InputPause = 2,
        /// <summary>Viewer: run the input self-test.</summary>
        SelfTestRequest = 6,
        /// <summary>Host: self-test result as UTF-8 JSON.</summary>
        SelfTestResult = 7,
        /// <summary>Host: an elevation prompt is up; JSON {password, yes, no}.</summary>
        UacInfo = 8,
        /// <summary>Viewer: answer the elevation prompt, arg 1 yes, 0 no.</summary>
        UacAction = 9,
        /// <summary>Host: desktop state, arg 0 normal, 1 locked, 2 secure desktop.</summary>
        DesktopState = 10,
        /// <summary>Host: the target's session changed (logon, logoff); JSON text.</summary>
        TargetState = 11,
        /// <summary>Host: unlock outcome, RdUnlockResult as JSON.</summary>
        UnlockResult = 12,
        /// <summary>Host: unlock request received and being worked on.</summary>
        UnlockAck = 13,
    }

    /// <summary>RemoteDesktopSessionInfo.State as the server sends it.</summary>
    public static class RdState
    {
        public const int Pending = 0;
        public const int Active = 1;
        public const int Closed = 2;
        public const int Rejected = 3;
    }
}

namespace Cynevan.Clerk.Standard.ClerkClient.Services.Remote
{
    /// <summary>RemoteSessionInfo.State as the server sends it.</summary>
    public static class RemoteSessionState
    {
        public const int Pending = 0;
        public const int Active = 1;
        public const int Closed = 2;
        public const int Expired = 3;
    }
}
