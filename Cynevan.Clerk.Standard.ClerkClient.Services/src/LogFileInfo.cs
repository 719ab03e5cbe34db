/*
 * Plain data holder describing one log file for display; its string properties start empty rather
 * than null.
 */
using System;
using System.Text.Json;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public sealed class LogFileInfo
    {
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
        public long Size { get; set; }
        public string SizeText { get; set; } = "";
        public DateTime Modified { get; set; }
    }
}
