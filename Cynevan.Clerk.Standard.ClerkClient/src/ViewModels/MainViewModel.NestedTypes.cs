/*
 * Holds the nested state records for MainViewModel. RemoteHost collects one remote host's identity
 * strings, its sets and maps keyed by ID, a lock object, a one-slot semaphore and its uploads in
 * progress. The smaller records hold a numbered relay item and the progress of a chunked upload or
 * download. These types carry no logic, so rules about ordering and locking rest with the code
 * that reads and writes these fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        // ==================== Remote host state ====================

        private sealed partial class RemoteHost
        {
            public string Workspace = "";
            public string ControllerMachine = "";
            public string ControllerKey = "";
            public string LocalSessionId = "";
            public string ModelId = "";
            public string ModelProviderId = "";
            public string ModelName = "";
            /// <summary>
            /// Every set and map here uses ordinal comparison, so two IDs match only when their
            /// characters are identical, case included.
            /// </summary>
            public readonly HashSet<string> UserMsgIds = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> UserPartIds = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> KnownPartIds = new HashSet<string>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> PendingByPart = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly RemotePartSlimmer Slimmer = new RemotePartSlimmer();
            /// <summary>
            /// Gate is a plain object for monitor locking, while OpGate allows one holder at a time
            /// and can also be awaited asynchronously.
            /// </summary>
            public readonly object Gate = new object();
            public readonly SemaphoreSlim OpGate = new SemaphoreSlim(1, 1);
            public readonly Dictionary<string, RemoteUploadState> Uploads = new Dictionary<string, RemoteUploadState>(StringComparer.Ordinal);
            /// <summary>
            /// HoldBuffer is a list, so entries stay in insertion order and duplicates are kept.
            /// </summary>
            public readonly List<(string, JsonNode)> HoldBuffer = new List<(string, JsonNode)>();
            public readonly Dictionary<string, long> LastUserAt = new Dictionary<string, long>(StringComparer.Ordinal);
            public readonly Dictionary<string, long> RunningSince = new Dictionary<string, long>(StringComparer.Ordinal);
        }

        private sealed class RelayItem
        {
            public long Seq;
            public object? Payload;
            public string Type = "";
        }

        private sealed class RemoteUploadState
        {
            public long Size;
            public int Count;
            public string Name = "";
            /// <summary>
            /// Parts starts as an empty array rather than null, so it can be read before any chunk
            /// arrives.
            /// </summary>
            public byte[][] Parts = Array.Empty<byte[]>();
        }

        private sealed class RemoteDownloadState
        {
            public long Size;
            public int Count;
            public string Name = "";
            /// <summary>
            /// This list grows as chunks are added, unlike the fixed array used for uploads.
            /// </summary>
            public readonly List<byte[]> Parts = new List<byte[]>();
        }
    }
}
