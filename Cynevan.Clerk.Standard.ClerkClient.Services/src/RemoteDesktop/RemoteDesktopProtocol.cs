/*
 * Builds and parses the remote-desktop wire format. Every frame is an 8-byte little-endian header
 * followed by its payload. RdProtocol encodes single frames and splits large payloads into
 * fragments, setting flag bit 1 on every fragment except the last. RdReassembler is fed received
 * frames one at a time and keeps pending state between calls. When the fragment without that bit
 * arrives, it yields the joined message, capped at 4 MiB.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    /// <summary>
    /// Layout: byte 0 is the type, byte 1 the flags, bytes 2-3 the header length and bytes 4-7 the
    /// signed payload length. All multi-byte values are little-endian.
    /// </summary>
    public readonly struct RdHeader
    {
        public const int Size = 8;

        public byte Type { get; }
        public byte Flags { get; }
        public ushort HeaderLen { get; }
        public int PayloadLen { get; }

        /// <summary>
        /// The header length is always set to Size here, so every header built through this
        /// constructor reports 8.
        /// </summary>
        public RdHeader(byte type, byte flags, int payloadLen)
        {
            Type = type;
            Flags = flags;
            HeaderLen = (ushort)Size;
            PayloadLen = payloadLen;
        }

        /// <summary>
        /// dst must hold at least 8 bytes; a shorter span throws from the indexer or from
        /// BinaryPrimitives.
        /// </summary>
        public void WriteTo(Span<byte> dst)
        {
            dst[0] = Type;
            dst[1] = Flags;
            BinaryPrimitives.WriteUInt16LittleEndian(dst.Slice(2), HeaderLen);
            BinaryPrimitives.WriteInt32LittleEndian(dst.Slice(4), PayloadLen);
        }

        /// <summary>
        /// Only type, flags and payload length are taken from src; bytes 2-3 are not read, and
        /// HeaderLen comes from the constructor. src must hold at least 8 bytes.
        /// </summary>
        public static RdHeader Read(ReadOnlySpan<byte> src)
        {
            return new RdHeader(
                src[0],
                src[1],
                BinaryPrimitives.ReadInt32LittleEndian(src.Slice(4)));
        }
    }

    public sealed class RdMessage
    {
        public byte Type { get; set; }
        public byte Flags { get; set; }
        public byte[] Payload { get; set; } = Array.Empty<byte>();
    }

    public static class RdProtocol
    {
        public const int HeaderSize = RdHeader.Size;
        /// <summary>
        /// Cap on a reassembled payload (4 MiB); the client also allows one received websocket
        /// message to be the header plus this many bytes.
        /// </summary>
        public const int MaxMessageSize = 4 * 1024 * 1024;
        public const int DefaultFragmentSize = 64 * 1024;

        /// <summary>
        /// Returns a new array of 8 plus the payload length; an empty payload gives a header-only
        /// frame.
        /// </summary>
        public static byte[] Encode(byte type, byte flags, ReadOnlySpan<byte> payload)
        {
            var frame = new byte[HeaderSize + payload.Length];
            var header = new RdHeader(type, flags, payload.Length);
            header.WriteTo(frame);
            payload.CopyTo(frame.AsSpan(HeaderSize));
            return frame;
        }

        /// <summary>
        /// message is never null on return, even when the result is false. Returns false for input
        /// shorter than 8 bytes, a negative payload length, or fewer bytes than header plus
        /// payload. Trailing extra bytes are ignored, and the payload is copied out, so the caller
        /// may reuse the frame buffer.
        /// </summary>
        public static bool TryDecode(ReadOnlySpan<byte> frame, out RdMessage message)
        {
            message = new RdMessage();
            if (frame.Length < HeaderSize) return false;

            var header = RdHeader.Read(frame);
            if (header.HeaderLen < HeaderSize || header.PayloadLen < 0) return false;
            if (frame.Length < header.HeaderLen + header.PayloadLen) return false;

            message.Type = header.Type;
            message.Flags = header.Flags;
            message.Payload = frame.Slice(header.HeaderLen, header.PayloadLen).ToArray();
            return true;
        }

        public static List<byte[]> Fragment(byte type, byte flags, ReadOnlySpan<byte> payload, int maxFragmentSize = DefaultFragmentSize)
        {
            var frames = new List<byte[]>();
            // A zero or negative size would never advance the loop below, so it falls back to 64
            // KiB.
            if (maxFragmentSize <= 0) maxFragmentSize = DefaultFragmentSize;

            // A payload that fits goes out as one frame with the caller's flags unchanged, so the
            // receiver needs no reassembly.
            if (payload.Length <= maxFragmentSize)
            {
                frames.Add(Encode(type, flags, payload));
                return frames;
            }

            var offset = 0;
            while (offset < payload.Length)
            {
                // Example with the 64 KiB default: a 153,600-byte payload gives chunks of 65,536,
                // 65,536 and 22,528 bytes. The first two carry flags | 1, and the last carries the
                // caller's flags, which tells the reassembler to finish.
                var size = Math.Min(maxFragmentSize, payload.Length - offset);
                var more = offset + size < payload.Length;
                var frameFlags = more ? (byte)(flags | 1) : flags;
                frames.Add(Encode(type, frameFlags, payload.Slice(offset, size)));
                offset += size;
            }

            return frames;
        }
    }

    /// <summary>
    /// Holds state across calls, so each incoming frame stream needs its own instance, fed in frame
    /// order.
    /// </summary>
    public sealed class RdReassembler
    {
        private byte _pendingType;
        private byte _pendingFlags;
        private byte[] _pending = Array.Empty<byte>();
        private bool _hasPending;

        /// <summary>
        /// Returns null for undecodable frames, for fragments still being collected, and when the
        /// size cap is exceeded. A frame without bit 1 and with nothing pending passes straight
        /// through as decoded.
        /// </summary>
        public RdMessage? Feed(ReadOnlySpan<byte> frame)
        {
            if (!RdProtocol.TryDecode(frame, out var decoded)) return null;

            if ((decoded.Flags & 1) != 0)
            {
                // The first fragment fixes the type and flags of the result; later fragments
                // contribute only their payload bytes.
                if (!_hasPending)
                {
                    _pendingType = decoded.Type;
                    _pendingFlags = decoded.Flags;
                    _pending = decoded.Payload;
                    _hasPending = true;
                }
                else
                {
                    // The long cast keeps the sum from overflowing int. Going over the cap drops
                    // everything collected so far.
                    if ((long)_pending.Length + decoded.Payload.Length > RdProtocol.MaxMessageSize)
                    {
                        Reset();
                        return null;
                    }
                    var combined = new byte[_pending.Length + decoded.Payload.Length];
                    Buffer.BlockCopy(_pending, 0, combined, 0, _pending.Length);
                    Buffer.BlockCopy(decoded.Payload, 0, combined, _pending.Length, decoded.Payload.Length);
                    _pending = combined;
                }
                return null;
            }

            if (!_hasPending)
                return decoded;

            if ((long)_pending.Length + decoded.Payload.Length > RdProtocol.MaxMessageSize)
            {
                Reset();
                return null;
            }

            var full = new byte[_pending.Length + decoded.Payload.Length];
            Buffer.BlockCopy(_pending, 0, full, 0, _pending.Length);
            Buffer.BlockCopy(decoded.Payload, 0, full, _pending.Length, decoded.Payload.Length);

            var message = new RdMessage
            {
                Type = _pendingType,
                Flags = (byte)(_pendingFlags & ~1),
                Payload = full
            };
            _hasPending = false;
            _pending = Array.Empty<byte>();
            return message;
        }

        private void Reset()
        {
            _hasPending = false;
            _pending = Array.Empty<byte>();
        }
    }
}
