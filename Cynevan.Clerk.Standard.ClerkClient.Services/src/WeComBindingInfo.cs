/*
 * Binding record filled by GetMineAsync, where missing ids parse to Guid.Empty, missing strings to
 * empty, and a missing State to 0, which is outside the listed values.
 */
using System;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>Current wecom↔clerk binding state for the logged-in user.</summary>
public class WeComBindingInfo
{
    /// <summary>The State of a binding still waiting for the user's confirmation.</summary>
    public const int Pending = 1;

    public Guid Id { get; set; }
    /// <summary>1 Pending / 2 Confirmed / 3 Rejected / 4 Unbound.</summary>
    public int State { get; set; }
    public Guid WorkerId { get; set; }
    public string WecomUserid { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string LastChatId { get; set; } = "";
    public DateTime CreationTime { get; set; }
}
