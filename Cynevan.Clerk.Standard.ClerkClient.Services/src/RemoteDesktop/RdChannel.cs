/*
 * Turns each remote-desktop message into a little-endian payload and back. Every struct's Encode
 * builds a byte array in a fixed field layout and passes it, with a kind and a flag byte, to
 * RdProtocol.Encode. Its static Decode reads the same layout back from a payload span.
 * Variable-length parts are carried in one of two ways: with a length prefix (typed text, unlock
 * password, JPEG data) or as the rest of the payload (error message, control arguments, monitor
 * JSON). Tile frames nest RdTileRect records behind a count, RdUnlockResult travels inside a
 * control message as UTF-8 JSON, and keystrokes carry an optional scan code that RdKeyInput fills
 * in from RdKeyCodes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop;

/// <summary>Absolute mouse position payload.</summary>
public readonly struct RdMouseMove
{
    public ushort X { get; }
    public ushort Y { get; }
    public RdMouseMove(ushort x, ushort y) { X = x; Y = y; }
    /// <summary>
    /// The payload is 4 bytes: X at offset 0 and Y at offset 2, both unsigned 16-bit little-endian,
    /// so each coordinate ranges from 0 to 65535.
    /// </summary>
    public byte[] Encode()
    {
        var p = Payload();
        return RdProtocol.Encode(RdKind.MouseMove, 0, p);
    }
    private byte[] Payload()
    {
        var p = new byte[4];
        BinaryPrimitives.WriteUInt16LittleEndian(p, X);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), Y);
        return p;
    }
    /// <summary>
    /// Reads X from the first two bytes and Y from the next two; a payload shorter than 4 bytes
    /// throws.
    /// </summary>
    public static RdMouseMove Decode(ReadOnlySpan<byte> payload)
        => new RdMouseMove(BinaryPrimitives.ReadUInt16LittleEndian(payload), BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(2)));
}

/// <summary>
/// Two-byte button event: the mask byte, then the down byte, both passed through unchanged.
/// </summary>
public readonly struct RdMouseButton
{
    public byte Mask { get; }
    public byte Down { get; }   // 1 down, 0 up
    public RdMouseButton(byte mask, byte down) { Mask = mask; Down = down; }
    public byte[] Encode() => RdProtocol.Encode(RdKind.MouseButton, 0, new[] { Mask, Down });
    /// <summary>
    /// Needs at least 2 bytes; any extra bytes are ignored.
    /// </summary>
    public static RdMouseButton Decode(ReadOnlySpan<byte> payload) => new RdMouseButton(payload[0], payload[1]);
}

/// <summary>
/// Wheel step as a signed 16-bit value, so the sign survives the round trip and the range is -32768
/// to 32767.
/// </summary>
public readonly struct RdWheel
{
    public short Delta { get; }
    public RdWheel(short delta) { Delta = delta; }
    public byte[] Encode()
    {
        var p = new byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(p, Delta);
        return RdProtocol.Encode(RdKind.Wheel, 0, p);
    }
    public static RdWheel Decode(ReadOnlySpan<byte> payload) => new RdWheel(BinaryPrimitives.ReadInt16LittleEndian(payload));
}

/// <summary>
/// Key event with an optional hardware scan code. Bit1 of Flags is kept in step with a non-zero
/// Scan, and the wire size depends on it.
/// </summary>
public readonly struct RdKey
{
    public const byte FlagHasScan = 2;
    public ushort Vk { get; }
    public ushort Scan { get; }   // hardware scan code (0 = none)
    public byte Flags { get; }    // bit0 extended, bit1 scan valid
    public byte Down { get; }     // 1 down, 0 up
    public bool Extended => (Flags & 1) != 0;

    /// <summary>VK + extended flag only (legacy/low-level encoding).</summary>
    public RdKey(ushort vk, byte flags, byte down) : this(vk, 0, flags, down) { }

    /// <summary>VK + scan code.</summary>
    public RdKey(ushort vk, ushort scan, byte flags, byte down)
    {
        Vk = vk;
        Scan = scan;
        Down = down;
        // Bit1 is set whenever a scan code is given, so callers need not set it themselves; a zero
        // scan leaves the passed flags as they are.
        var f = flags;
        if (scan != 0) f |= FlagHasScan;
        Flags = f;
    }

    public byte[] Encode()
    {
        // With no scan code the short 4-byte form is used: vk, flags, down.
        if (Scan == 0)
        {
            var legacy = new byte[4];
            BinaryPrimitives.WriteUInt16LittleEndian(legacy, Vk);
            legacy[2] = Flags;
            legacy[3] = Down;
            return RdProtocol.Encode(RdKind.Key, 0, legacy);
        }
        // With a scan code the payload grows to 6 bytes: vk, flags with bit1 forced on, down, then
        // the scan code at offset 4. Example: ArrowLeft maps to scan 0x4B with extended set, so
        // flags become 1|2 = 3 and bytes 2..5 are 03, down, 4B, 00.
        var p = new byte[6];
        BinaryPrimitives.WriteUInt16LittleEndian(p, Vk);
        p[2] = (byte)(Flags | FlagHasScan);
        p[3] = Down;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(4), Scan);
        return RdProtocol.Encode(RdKind.Key, 0, p);
    }

    public static RdKey Decode(ReadOnlySpan<byte> payload)
    {
        var vk = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        var flags = payload[2];
        var down = payload[3];
        ushort scan = 0;
        // The scan code is read only when the payload holds 6 bytes and bit1 is set. A 4-byte
        // payload, or one with bit1 clear, yields scan 0, and the constructor then adds no scan
        // flag.
        if (payload.Length >= 6 && (flags & FlagHasScan) != 0)
            scan = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(4));
        return new RdKey(vk, scan, flags, down);
    }
}

/// <summary>Build <see cref="RdKey"/> from browser <c>code</c> + VK + down/up.</summary>
public static class RdKeyInput
{
    /// <summary>Scan-code key; falls back to legacy VK+extended if <c>code</c> is unknown.</summary>
    public static RdKey FromInput(ushort vk, string? code, byte ext, byte down)
        => RdKeyCodes.TryFromCode(code, out var scan, out var extended)
            ? new RdKey(vk, scan, extended ? (byte)1 : (byte)0, down)
            : new RdKey(vk, 0, ext, down);
}

/// <summary>UTF-16LE text to be typed on the remote side.</summary>
public readonly struct RdText
{
    public string Text { get; }
    /// <summary>
    /// A null string becomes empty, so Encode writes a prefix of 0 and nothing else.
    /// </summary>
    public RdText(string text) { Text = text ?? ""; }
    /// <summary>
    /// Layout is a 2-byte count followed by the UTF-16LE bytes. The count is in bytes, not
    /// characters, so "hi" gives a prefix of 4 and a 6-byte payload.
    /// </summary>
    public byte[] Encode()
    {
        var b = Encoding.Unicode.GetBytes(Text);
        var p = new byte[2 + b.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(p, (ushort)b.Length);
        b.CopyTo(p, 2);
        return RdProtocol.Encode(RdKind.Text, 0, p);
    }
    /// <summary>
    /// Reads exactly n bytes after the prefix and ignores any trailing bytes; if fewer than n
    /// remain, Slice throws.
    /// </summary>
    public static RdText Decode(ReadOnlySpan<byte> payload)
    {
        var n = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        return new RdText(Encoding.Unicode.GetString(payload.Slice(2, n).ToArray()));
    }
}

/// <summary>password → service submits it into the lock screen; result comes back via <see cref="RdKind.Ctrl"/> cmd 12.</summary>
public readonly struct RdUnlock
{
    public string Password { get; }
    public RdUnlock(string password) { Password = password ?? ""; }
    /// <summary>
    /// Uses the same length-prefixed UTF-16LE layout as RdText but is sent under the Unlock kind,
    /// which keeps it distinct from typed text.
    /// </summary>
    public byte[] Encode()
    {
        var b = Encoding.Unicode.GetBytes(Password);
        var p = new byte[2 + b.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(p, (ushort)b.Length);
        b.CopyTo(p, 2);
        return RdProtocol.Encode(RdKind.Unlock, 0, p);
    }
    /// <summary>
    /// Mirrors RdText.Decode, with the same byte-count prefix and the same throw on a short
    /// payload.
    /// </summary>
    public static RdUnlock Decode(ReadOnlySpan<byte> payload)
    {
        var n = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        return new RdUnlock(Encoding.Unicode.GetString(payload.Slice(2, n).ToArray()));
    }
}

/// <summary>Service → viewer unlock outcome (JSON, carried on a cmd-12 message).</summary>
public sealed class RdUnlockResult
{
    public bool Ok { get; set; }
    public string Stage { get; set; } = "";
    public string Message { get; set; } = "";
    public int Flags { get; set; } = -1;           // -1 = none
    public bool Submitted { get; set; }
    public int Attempts { get; set; }

    /// <summary>
    /// Serializes to JSON and uses its UTF-8 bytes as the arguments of an RdControlCmd.UnlockResult control
    /// message. The receiver decodes an RdCtrlMessage and passes its args, read as text, to
    /// FromJson.
    /// </summary>
    public byte[] Encode() => new RdCtrlMessage((byte)RdControlCmd.UnlockResult, Encoding.UTF8.GetBytes(ToJson())).Encode();
    /// <summary>
    /// Default serializer options keep the PascalCase property names; FromJson matches them
    /// case-insensitively, so camelCase input is accepted too.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this);
    public static RdUnlockResult FromJson(string json)
    {
        // Never throws. Null input becomes an empty string, which the serializer rejects; that
        // error, or any other malformed JSON, is caught and returns a default result. A JSON null
        // literal also gives a default result through the ?? fallback.
        try { return System.Text.Json.JsonSerializer.Deserialize<RdUnlockResult>(json ?? "", new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new RdUnlockResult(); }
        catch { return new RdUnlockResult(); }
    }
}

/// <summary>
/// Carries one 64-bit tick value; ping and pong share this payload.
/// </summary>
public readonly struct RdPing
{
    public long Ticks { get; }
    public RdPing(long ticks) { Ticks = ticks; }
    /// <summary>
    /// The pong argument chooses only the kind; the 8 bytes are the same either way, so one Decode
    /// serves both.
    /// </summary>
    public byte[] Encode(bool pong)
    {
        var p = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(p, Ticks);
        return RdProtocol.Encode(pong ? RdKind.Pong : RdKind.Ping, 0, p);
    }
    public static RdPing Decode(ReadOnlySpan<byte> payload) => new RdPing(BinaryPrimitives.ReadInt64LittleEndian(payload));
}

public readonly struct RdError
{
    public ushort Code { get; }
    public string Message { get; }
    public RdError(ushort code, string message) { Code = code; Message = message ?? ""; }
    /// <summary>
    /// The code takes the first two bytes, followed by the message in UTF-8 with no length prefix;
    /// the message runs to the end of the payload.
    /// </summary>
    public byte[] Encode()
    {
        var m = Encoding.UTF8.GetBytes(Message);
        var p = new byte[2 + m.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(p, Code);
        m.CopyTo(p, 2);
        return RdProtocol.Encode(RdKind.Error, 0, p);
    }
    /// <summary>
    /// Everything after byte 2 is the message, so an empty message decodes from a 2-byte payload;
    /// fewer than 2 bytes throws.
    /// </summary>
    public static RdError Decode(ReadOnlySpan<byte> payload)
        => new RdError(BinaryPrimitives.ReadUInt16LittleEndian(payload), Encoding.UTF8.GetString(payload.Slice(2).ToArray()));
}

/// <summary>
/// Control message: one command byte followed by argument bytes whose meaning depends on the
/// command.
/// </summary>
public readonly struct RdCtrlMessage
{
    public byte Cmd { get; }
    public byte[] Args { get; }
    /// <summary>
    /// Null args become an empty array, so Encode then sends a 1-byte payload holding only the
    /// command.
    /// </summary>
    public RdCtrlMessage(byte cmd, byte[] args) { Cmd = cmd; Args = args ?? Array.Empty<byte>(); }
    public byte[] Encode()
    {
        var p = new byte[1 + Args.Length];
        p[0] = Cmd;
        Args.CopyTo(p, 1);
        return RdProtocol.Encode(RdKind.Ctrl, 0, p);
    }
    /// <summary>
    /// Args is a copy of the rest of the payload, not a view into it, so it outlives the span.
    /// </summary>
    public static RdCtrlMessage Decode(ReadOnlySpan<byte> payload) => new RdCtrlMessage(payload[0], payload.Slice(1).ToArray());
}

/// <summary>A full JPEG frame of one monitor, sent as a key frame.</summary>
public readonly struct RdFull
{
    public ushort MonitorIndex { get; }
    public ushort Width { get; }
    public ushort Height { get; }
    public byte[] Jpeg { get; }   // full JPEG (SOI..EOI)

    public RdFull(ushort monitorIndex, ushort width, ushort height, byte[] jpeg)
    {
        MonitorIndex = monitorIndex; Width = width; Height = height;
        Jpeg = jpeg ?? Array.Empty<byte>();
    }

    /// <summary>
    /// The 10-byte header holds monitor, width and height (2 bytes each) and the JPEG length (4
    /// bytes), followed by the JPEG itself. A 5000-byte JPEG gives a 5010-byte payload, which is
    /// encoded with the key-frame flag.
    /// </summary>
    public byte[] Encode()
    {
        var p = new byte[2 + 2 + 2 + 4 + Jpeg.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(p, MonitorIndex);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), Width);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(4), Height);
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(6), Jpeg.Length);
        Jpeg.CopyTo(p, 10);
        return RdProtocol.Encode(RdKind.Full, RdFlags.KeyFrame, p);
    }

    public static RdFull Decode(ReadOnlySpan<byte> payload)
    {
        var mon = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        var w = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(2));
        var h = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(4));
        var len = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(6));
        // If the stored length is negative or runs past the payload, the rest of the payload is
        // used instead. For example, a declared 9000 with an 8010-byte payload gives len 8000.
        if (len < 0 || payload.Length < 10 + len) len = payload.Length - 10;
        return new RdFull(mon, w, h, payload.Slice(10, len).ToArray());
    }
}

/// <summary>JSON monitor layout list.</summary>
public readonly struct RdMonitors
{
    public string Json { get; }
    public RdMonitors(string json) { Json = json ?? "[]"; }
    public byte[] Encode() => RdProtocol.Encode(RdKind.Monitors, 0, Encoding.UTF8.GetBytes(Json));
    /// <summary>
    /// The whole payload is taken as UTF-8 JSON; an empty payload decodes to an empty string, not
    /// the "[]" that the constructor uses for null.
    /// </summary>
    public static RdMonitors Decode(ReadOnlySpan<byte> payload) => new RdMonitors(Encoding.UTF8.GetString(payload.ToArray()));
}

/// <summary>One changed tile: position, size and JPEG data.</summary>
public readonly struct RdTileRect
{
    public ushort X { get; }
    public ushort Y { get; }
    public ushort W { get; }
    public ushort H { get; }
    public byte[] Jpeg { get; }
    public RdTileRect(ushort x, ushort y, ushort w, ushort h, byte[] jpeg)
    {
        X = x; Y = y; W = w; H = h;
        Jpeg = jpeg ?? Array.Empty<byte>();
    }

    /// <summary>Append this tile to <paramref name="dst"/>; returns bytes written.</summary>
    public int Encode(Span<byte> dst)
    {
        // dst must hold at least 12 + Jpeg.Length bytes, or the writes throw. The 12-byte header
        // is x, y, w and h as 16-bit values plus the JPEG length as 32-bit, and the return value
        // is what the caller adds to its offset.
        BinaryPrimitives.WriteUInt16LittleEndian(dst, X);
        BinaryPrimitives.WriteUInt16LittleEndian(dst.Slice(2), Y);
        BinaryPrimitives.WriteUInt16LittleEndian(dst.Slice(4), W);
        BinaryPrimitives.WriteUInt16LittleEndian(dst.Slice(6), H);
        BinaryPrimitives.WriteInt32LittleEndian(dst.Slice(8), Jpeg.Length);
        Jpeg.CopyTo(dst.Slice(12));
        return 12 + Jpeg.Length;
    }

    public static RdTileRect Decode(ReadOnlySpan<byte> payload)
    {
        var x = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        var y = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(2));
        var w = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(4));
        var h = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(6));
        var len = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(8));
        // Uses the same clamp as RdFull.Decode: a length that is negative or longer than what
        // remains is replaced by the remaining bytes, so the tile takes everything after its
        // header.
        if (len < 0 || payload.Length < 12 + len) len = payload.Length - 12;
        return new RdTileRect(x, y, w, h, payload.Slice(12, len).ToArray());
    }
}

/// <summary>Tile frame: count + list of <see cref="RdTileRect"/>.</summary>
public readonly struct RdTiles
{
    public IReadOnlyList<RdTileRect> Tiles { get; }
    public RdTiles(IReadOnlyList<RdTileRect> tiles) { Tiles = tiles ?? Array.Empty<RdTileRect>(); }

    /// <summary>
    /// Sizes the buffer first: 2 bytes for the count plus 12 + JPEG length per tile. Two tiles of
    /// 300 and 500 bytes give 2 + 312 + 512 = 826.
    /// </summary>
    public byte[] Encode()
    {
        var total = 2;
        foreach (var t in Tiles) total += 12 + t.Jpeg.Length;
        var p = new byte[total];
        BinaryPrimitives.WriteUInt16LittleEndian(p, (ushort)Tiles.Count);
        var o = 2;
        // Each tile writes at offset o and returns its size, which moves o to the next tile's
        // start.
        foreach (var t in Tiles) o += t.Encode(p.AsSpan(o));
        return RdProtocol.Encode(RdKind.Tiles, 0, p);
    }

    public static RdTiles Decode(ReadOnlySpan<byte> payload)
    {
        var count = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        // Initial capacity is capped at 64, so a large count read from the payload does not
        // reserve a large list up front.
        var list = new List<RdTileRect>(Math.Min((int)count, 64));
        var o = 2;
        // Stops at the declared count or once fewer than 12 bytes remain, so a truncated payload
        // yields fewer tiles instead of failing on a partial header.
        for (var i = 0; i < count && o + 12 <= payload.Length; i++)
        {
            var t = RdTileRect.Decode(payload.Slice(o));
            list.Add(t);
            // Advances by the header plus the JPEG bytes actually read; after the clamp in
            // RdTileRect.Decode these can differ from the declared length.
            o += 12 + t.Jpeg.Length;
        }
        return new RdTiles(list);
    }
}

/// <summary>Service says the user has been idle this many ms.</summary>
public readonly struct RdIdle
{
    public uint SinceMs { get; }
    public RdIdle(uint sinceMs) { SinceMs = sinceMs; }
    /// <summary>
    /// Four little-endian bytes of unsigned milliseconds cover up to 4294967295 ms, about 49.7
    /// days.
    /// </summary>
    public byte[] Encode()
    {
        var p = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(p, SinceMs);
        return RdProtocol.Encode(RdKind.Idle, 0, p);
    }
    public static RdIdle Decode(ReadOnlySpan<byte> payload) => new RdIdle(BinaryPrimitives.ReadUInt32LittleEndian(payload));
}

/// <summary>Viewer's receive-side health report.</summary>
public readonly struct RdRecvReport
{
    public ushort RttMs { get; }
    public ushort FpsX10 { get; }
    public ushort DecodeMs { get; }
    public byte LossPct { get; }
    public RdRecvReport(ushort rttMs, ushort fpsX10, ushort decodeMs, byte lossPct)
    {
        RttMs = rttMs; FpsX10 = fpsX10; DecodeMs = decodeMs; LossPct = lossPct;
    }
    /// <summary>
    /// Seven bytes: three 16-bit fields at offsets 0, 2 and 4, then the one-byte loss value at 6.
    /// </summary>
    public byte[] Encode()
    {
        var p = new byte[7];
        BinaryPrimitives.WriteUInt16LittleEndian(p, RttMs);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), FpsX10);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(4), DecodeMs);
        p[6] = LossPct;
        return RdProtocol.Encode(RdKind.RecvReport, 0, p);
    }
    /// <summary>
    /// Accepts a 6-byte payload and treats the missing last byte as LossPct 0; fewer than 6 bytes
    /// throws.
    /// </summary>
    public static RdRecvReport Decode(ReadOnlySpan<byte> payload)
        => new RdRecvReport(
            BinaryPrimitives.ReadUInt16LittleEndian(payload),
            BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(2)),
            BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(4)),
            payload.Length > 6 ? payload[6] : (byte)0);
}

/// <summary>Service's encoder-side statistics.</summary>
public readonly struct RdStats
{
    public ushort FpsX10 { get; }
    public uint Kbps { get; }
    public ushort EncMs { get; }
    public ushort Queue { get; }
    public RdStats(ushort fpsX10, uint kbps, ushort encMs, ushort queue)
    {
        FpsX10 = fpsX10; Kbps = kbps; EncMs = encMs; Queue = queue;
    }
    /// <summary>
    /// Ten bytes: FpsX10 at 0, Kbps as 32-bit at 2, EncMs at 6 and Queue at 8. Decode reads the
    /// same offsets and needs all 10 bytes.
    /// </summary>
    public byte[] Encode()
    {
        var p = new byte[10];
        BinaryPrimitives.WriteUInt16LittleEndian(p, FpsX10);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(2), Kbps);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(6), EncMs);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(8), Queue);
        return RdProtocol.Encode(RdKind.Stats, 0, p);
    }
    public static RdStats Decode(ReadOnlySpan<byte> payload)
        => new RdStats(
            BinaryPrimitives.ReadUInt16LittleEndian(payload),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(2)),
            BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(6)),
            BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(8)));
}
