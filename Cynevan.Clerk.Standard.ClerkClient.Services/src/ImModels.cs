/*
 * Plain data models for direct messaging: a chat peer, a conversation summary that points to its
 * peer with last-message preview and unread count, and a single message with its kind, text and
 * raw payload JSON.
 */
using System;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public class ImPeerItem
    {
        public string Id { get; set; } = "";

        public string UserName { get; set; } = "";

        public string DisplayName { get; set; } = "";

        public bool Online { get; set; }
    }

    public class ImConversationItem
    {
        public string Id { get; set; } = "";

        public ImPeerItem Peer { get; set; } = new ImPeerItem();

        public string LastMessageKind { get; set; } = "";

        public string LastPreview { get; set; } = "";

        public string LastSenderId { get; set; } = "";

        public DateTime LastAt { get; set; }

        public int Unread { get; set; }

        public long LastAtMs
        {
            get
            {
                // A Local or Unspecified value is relabeled as UTC without shifting its clock
                // reading, so 09:00 local converts as 09:00 UTC.
                if (LastAt.Kind != DateTimeKind.Utc)
                {
                    return new DateTimeOffset(DateTime.SpecifyKind(LastAt, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                }
                return new DateTimeOffset(LastAt).ToUnixTimeMilliseconds();
            }
        }
    }

    public class ImMessageItem
    {
        public string Id { get; set; } = "";

        public string ConversationId { get; set; } = "";

        public string SenderId { get; set; } = "";

        public string Kind { get; set; } = "";

        public string Text { get; set; } = "";

        public string PayloadJson { get; set; } = "";

        public bool Mine { get; set; }

        public DateTime CreatedAt { get; set; }
    }
}
