/*
 * Holds fixed remote-desktop timing values and turns server close-reason codes into Chinese
 * user-facing messages.
 */
using System;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    public static class RdRecoveryPolicy
    {
        public static readonly TimeSpan PeerTimeout = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan AcceptTimeout = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan TicketTtl = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan IdlePing = TimeSpan.FromSeconds(20);
        public const bool AutoReconnect = false;

        /// <summary>
        /// Throws InvalidOperationException when connected is true; RemoteDesktopClient passes
        /// whether it already holds a socket.
        /// </summary>
        public static void EnsureNotConnected(bool connected)
        {
            if (connected)
                throw new InvalidOperationException("already connected");
        }

        /// <summary>
        /// Matches the reason code exactly and case-sensitively. "local-stop" and "peer-bye" give
        /// the same text, and null or any unknown code falls to the generic disconnected message.
        /// </summary>
        public static string ClassifyClose(string reason) => reason switch
        {
            "peer-disconnected" => "对端连接已断开",
            "server-restart" => "服务器已重启，请重新发起",
            "target-error" => "被控端异常，请重试",
            "accept-timeout" => "等待对方接受超时",
            "local-stop" => "对方已结束远程桌面",
            "user-cancelled" => "对方已取消远程桌面",
            "user-rejected" => "对方拒绝了远程桌面请求",
            "peer-bye" => "对方已结束远程桌面",
            "target-disabled" => "对方已关闭远程桌面功能",
            "controller-close" => "远程桌面已关闭",
            "closed" => "连接已关闭",
            _ => "远程桌面已断开"
        };
    }
}
