/*
 * Turns captured frames into remote-desktop messages. The first frame, a requested key frame, a
 * change of monitor or size, or a frame where more than half the tiles changed goes out whole as
 * RdFull. Otherwise the frame is cut into 64-pixel tiles, each compared row by row with the frame
 * before, and only the changed tiles go out in one RdTiles message. An unchanged frame gives no
 * message. Images are JPEG by default (GDI+); a caller may hand in another image coder.
 * Messages larger than one fragment are split with RdProtocol.Fragment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    public sealed class TileEncoder
    {
        public const int TileSize = 64;

        /// <summary>Encodes the rectangle (x, y, width, height) of a frame as an image.</summary>
        private readonly Func<RdScreenFrame, int, int, int, int, byte[]> _encodeRect;
        private RdScreenFrame? _previous;

        public TileEncoder() : this(EncodeJpeg) { }

        public TileEncoder(Func<RdScreenFrame, int, int, int, int, byte[]> encodeRect)
        {
            _encodeRect = encodeRect;
        }

        /// <summary>
        /// Returns the wire frames for this capture, empty when nothing changed. The frame is kept
        /// as the reference for the next call.
        /// </summary>
        public List<byte[]> Encode(RdScreenFrame frame, bool keyFrame)
        {
            var prev = _previous;
            _previous = frame;
            var full = keyFrame || prev == null || prev.MonitorIndex != frame.MonitorIndex
                       || prev.Width != frame.Width || prev.Height != frame.Height;

            var changed = new List<(int X, int Y, int W, int H)>();
            if (!full)
            {
                var total = 0;
                for (var ty = 0; ty < frame.Height; ty += TileSize)
                    for (var tx = 0; tx < frame.Width; tx += TileSize)
                    {
                        total++;
                        var w = Math.Min(TileSize, frame.Width - tx);
                        var h = Math.Min(TileSize, frame.Height - ty);
                        if (TileChanged(prev!, frame, tx, ty, w, h)) changed.Add((tx, ty, w, h));
                    }
                if (changed.Count == 0) return new List<byte[]>();
                full = changed.Count * 2 > total;
            }

            byte[] message;
            if (full)
            {
                var jpeg = _encodeRect(frame, 0, 0, frame.Width, frame.Height);
                message = new RdFull((ushort)frame.MonitorIndex, (ushort)frame.Width, (ushort)frame.Height, jpeg).Encode();
            }
            else
            {
                var tiles = new List<RdTileRect>(changed.Count);
                foreach (var (x, y, w, h) in changed)
                    tiles.Add(new RdTileRect((ushort)x, (ushort)y, (ushort)w, (ushort)h, _encodeRect(frame, x, y, w, h)));
                message = new RdTiles(tiles).Encode();
            }
            // The encoded message is re-cut from its payload so that big frames travel in pieces
            // the viewer's RdReassembler joins again.
            return RdProtocol.Fragment(message[0], message[1], message.AsSpan(RdHeader.Size));
        }

        private static bool TileChanged(RdScreenFrame a, RdScreenFrame b, int x, int y, int w, int h)
        {
            for (var row = y; row < y + h; row++)
            {
                var sa = a.Pixels.AsSpan(row * a.Stride + x * 4, w * 4);
                var sb = b.Pixels.AsSpan(row * b.Stride + x * 4, w * 4);
                if (!sa.SequenceEqual(sb)) return true;
            }
            return false;
        }

        /// <summary>
        /// The rectangle as a JPEG at quality 70 through GDI+, which, unlike WPF's imaging, does
        /// not tie itself to the capture thread. The bitmap reads the frame's pixels in place.
        /// </summary>
        private static byte[] EncodeJpeg(RdScreenFrame frame, int x, int y, int w, int h)
        {
            var codec = Array.Find(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(),
                c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid)!;
            var pin = GCHandle.Alloc(frame.Pixels, GCHandleType.Pinned);
            try
            {
                var scan0 = pin.AddrOfPinnedObject() + y * frame.Stride + x * 4;
                using var bmp = new System.Drawing.Bitmap(w, h, frame.Stride, System.Drawing.Imaging.PixelFormat.Format32bppRgb, scan0);
                using var quality = new System.Drawing.Imaging.EncoderParameters(1);
                quality.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 70L);
                using var ms = new MemoryStream();
                bmp.Save(ms, codec, quality);
                return ms.ToArray();
            }
            finally { pin.Free(); }
        }
    }
}
