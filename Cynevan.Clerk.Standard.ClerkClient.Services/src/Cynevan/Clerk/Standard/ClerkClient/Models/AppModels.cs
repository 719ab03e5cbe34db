/*
 * Shared data models for the client. They cover the sign-in token with its expiry rule and
 * bindable model and chat-session rows whose setters raise PropertyChanged. They also cover
 * McpServerEntry list entries and recorded events, together with the JSON options used for those
 * events. The classes hold data and a few derived properties and call nothing else in the program.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cynevan.Clerk.Standard.ClerkClient.Models
{
    public class AuthToken
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public string TokenType { get; set; } = "Bearer";
        public DateTime ExpiresAt { get; set; }
        /// <summary>
        /// Counts as expired 30 seconds early: with ExpiresAt at 12:00:00 UTC, it reads as expired
        /// from 11:59:30 on. The comparison uses UtcNow, so an ExpiresAt in local time would shift
        /// the check by the UTC offset.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow.AddSeconds(30) >= ExpiresAt;
    }

    /// <summary>
    /// Every setter raises PropertyChanged with its own name through CallerMemberName, even when
    /// the value is unchanged.
    /// </summary>
    public class ModelInfo : INotifyPropertyChanged
    {
        private string _id = "";
        private string _providerId = "";
        private string _providerName = "";
        private string _name = "";
        private bool _supportsImage;
        private int _contextWindow;
        private string _priceLabel = "";
        private bool _disabled;
        private string _kindLabel = "";

        public string Id { get => _id; set { _id = value; OnPropertyChanged(); } }
        public string ProviderId { get => _providerId; set { _providerId = value; OnPropertyChanged(); } }
        public string ProviderName { get => _providerName; set { _providerName = value; OnPropertyChanged(); } }
        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
        public bool SupportsImage { get => _supportsImage; set { _supportsImage = value; OnPropertyChanged(); } }
        public int ContextWindow { get => _contextWindow; set { _contextWindow = value; OnPropertyChanged(); } }
        public string PriceLabel { get => _priceLabel; set { _priceLabel = value; OnPropertyChanged(); } }
        public bool Disabled { get => _disabled; set { _disabled = value; OnPropertyChanged(); } }
        public string KindLabel { get => _kindLabel; set { _kindLabel = value; OnPropertyChanged(); } }
        /// <summary>
        /// Computed on each read; setting Name or ProviderName raises no change notice under this
        /// name.
        /// </summary>
        public string DisplayName => Name + " (" + ProviderName + ")";

        public event PropertyChangedEventHandler? PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public class SessionInfo : INotifyPropertyChanged
    {
        private string _id = "", _title = "", _displayTime = "";
        private long _startTime, _endTime;
        private bool _isActive, _isStreaming, _needsAnswer, _needsPermission;
        private string _parentId = "";
        private bool _opened, _isTask, _isConcierge;
        private string _messageKind = "", _preview = "", _previewTime = "";
        private bool _isPinned, _isArchived;
        public string Id { get => _id; set { _id = value; OnPropertyChanged(); } }
        public string Title { get => _title; set { _title = value; OnPropertyChanged(); } }
        public string DisplayTime { get => _displayTime; set { _displayTime = value; OnPropertyChanged(); } }
        public long StartTime { get => _startTime; set { _startTime = value; OnPropertyChanged(); } }
        public long EndTime { get => _endTime; set { _endTime = value; OnPropertyChanged(); } }
        public bool IsActive { get => _isActive; set { _isActive = value; OnPropertyChanged(); } }
        public bool IsStreaming { get => _isStreaming; set { _isStreaming = value; OnPropertyChanged(); } }
        public bool NeedsAnswer { get => _needsAnswer; set { _needsAnswer = value; OnPropertyChanged(); } }
        public bool NeedsPermission { get => _needsPermission; set { _needsPermission = value; OnPropertyChanged(); } }
        /// <summary>
        /// ParentId, MessageKind, Preview and PreviewTime turn null into an empty string, so they
        /// never hold null; the other string setters store values as given.
        /// </summary>
        public string ParentId { get => _parentId; set { _parentId = value ?? ""; OnPropertyChanged(); } }
        public bool Opened { get => _opened; set { _opened = value; OnPropertyChanged(); } }
        public bool IsTask { get => _isTask; set { _isTask = value; OnPropertyChanged(); } }
        public bool IsConcierge { get => _isConcierge; set { _isConcierge = value; OnPropertyChanged(); } }
        public string MessageKind { get => _messageKind; set { _messageKind = value ?? ""; OnPropertyChanged(); } }
        public string Preview { get => _preview; set { _preview = value ?? ""; OnPropertyChanged(); } }
        public string PreviewTime { get => _previewTime; set { _previewTime = value ?? ""; OnPropertyChanged(); } }
        public bool IsPinned { get => _isPinned; set { _isPinned = value; OnPropertyChanged(); } }
        public bool IsArchived { get => _isArchived; set { _isArchived = value; OnPropertyChanged(); } }
        /// <summary>
        /// True once the title is non-empty and differs from the exact text "New session", so any
        /// other casing or spacing counts as a real title. It reads _title directly and gets no
        /// change notice of its own.
        /// </summary>
        public bool HasMessages => !string.IsNullOrEmpty(_title) && _title != "New session";

        public event PropertyChangedEventHandler? PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public class McpServerEntry
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ToolPrefix { get; set; } = "";
        public string Endpoint { get; set; } = "";
        /// <summary>
        /// Defaults to true, so an entry whose JSON omits Enabled counts as enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Falls back to Name when DisplayName is null, empty or whitespace.
        /// </summary>
        public string Label =>
            !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : Name;
    }

    public class McpServerListResponse
    {
        /// <summary>
        /// Starts as an empty list, so a response without items still leaves Items non-null.
        /// </summary>
        public List<McpServerEntry> Items { get; set; } = new();
    }

    public static class RecorderJson
    {
        /// <summary>
        /// Names are written in camelCase and matched case-insensitively on read, and enums are
        /// written as member names instead of numbers.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    /// <summary>
    /// Under RecorderJson.Options, Type is written as its enum member name; Payload may be null, in
    /// which case it is written as null.
    /// </summary>
    public class RecEvent
    {
        public long Seq { get; set; }
        public long T { get; set; }
        public string Source { get; set; } = "";
        public long Epoch { get; set; }
        public RecEventType Type { get; set; }
        public Dictionary<string, string>? Payload { get; set; }
    }

    /// <summary>
    /// Kinds of recorded desktop events. Payload keys: WindowFocus app, title and url (browsers
    /// only); MouseClick button, x, y; KeyPress key (empty for plain typing, else a key or
    /// shortcut name such as Enter or Ctrl+C; typed characters are never kept); Scroll delta;
    /// Clipboard text (a short preview); Screenshot file (the frame's file name).
    /// </summary>
    public enum RecEventType
    {
        WindowFocus,
        MouseClick,
        KeyPress,
        Scroll,
        Clipboard,
        Screenshot
    }

    /// <summary>The signed-in user's account profile.</summary>
    public class UserProfile
    {
        public string Username { get; set; } = "";
        public string Email { get; set; } = "";
        public string Name { get; set; } = "";
        public string Surname { get; set; } = "";
        /// <summary>Surname and name as one (Chinese order), else the username.</summary>
        public string DisplayName
        {
            get
            {
                var full = ((Surname ?? "") + (Name ?? "")).Trim();
                return full.Length > 0 ? full : Username ?? "";
            }
        }
    }
}
