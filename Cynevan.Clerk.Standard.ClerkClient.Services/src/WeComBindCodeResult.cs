/*
 * Holds one bind code from the account server, its expiry, and the message text that completes
 * binding.
 */
using System;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>A freshly minted wecom bind code.</summary>
public class WeComBindCodeResult
{
    public string Code { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    /// <summary>The message text to send to complete the binding.</summary>
    public string Text { get; set; } = "";
}
