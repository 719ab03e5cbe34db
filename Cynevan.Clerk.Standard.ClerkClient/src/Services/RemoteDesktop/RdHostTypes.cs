/*
 * Plain records the remote-desktop host passes between its parts: one monitor of the local
 * desktop, and one captured frame of a monitor as 32-bit BGRA pixels.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    /// <summary>One monitor in virtual-screen pixels; serialized into the Monitors message.</summary>
    public sealed record RdMonitorInfo(int Index, string Name, int X, int Y, int Width, int Height, bool Primary);

    /// <summary>
    /// A captured monitor: Width × Height pixels, 4 bytes each (B, G, R, A), rows Stride bytes
    /// apart.
    /// </summary>
    public sealed record RdScreenFrame(int MonitorIndex, int Width, int Height, int Stride, byte[] Pixels);
}
