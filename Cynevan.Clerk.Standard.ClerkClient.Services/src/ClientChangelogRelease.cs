/*
 * One client release in the changelog: its version, date, optional theme, and the changes it
 * brought, each a line of text with optional detail lines.
 */
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public class ClientChangelogRelease
{
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";
    public string Theme { get; set; } = "";
    public List<ClientChangelogItem> Items { get; set; } = new();
}

public class ClientChangelogItem
{
    public string Text { get; set; } = "";
    public List<string> Details { get; set; } = new();
}
