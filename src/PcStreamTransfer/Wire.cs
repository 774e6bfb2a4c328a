using System;
using System.IO;
using System.Security.Cryptography;

namespace PcStreamTransfer
{
    /// <summary>The other side broke the transfer protocol; the link ends.</summary>
    public sealed class ProtocolError : Exception
    {
        public ProtocolError(string why) : base(why) { }
    }

    /// <summary>
    /// The transfer link's framing: 1 byte kind, then a 4-byte big-endian body length. Kind 1 is
    /// JSON (at most 16 MiB), kind 2 a chunk (a 60-byte prefix and at most 4 MiB of data).
    /// </summary>
    public static class Wire
    {
        public static readonly PcStreamSecure.JsonText Json = PcStreamSecure.Sec.Json;
        public const int MaxJson = 16 * 1024 * 1024;
        public const int MaxChunk = 4 * 1024 * 1024;

        public static void WriteHeader(Stream s, byte kind, int length)
        {
            var h = new byte[] { kind, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length };
            s.Write(h, 0, 5);
        }

        public static void ReadHeader(Stream s, out byte kind, out int length)
        {
            var h = new byte[5];
            ReadExact(s, h, 0, 5);
            kind = h[0];
            length = (h[1] << 24) | (h[2] << 16) | (h[3] << 8) | h[4];
            if (kind == 1 && length >= 0 && length <= MaxJson) return;
            if (kind == 2 && length >= 60 && length <= 60 + MaxChunk) return;
            throw new ProtocolError("bad frame header");
        }

        public static void ReadExact(Stream s, byte[] b, int off, int n)
        {
            while (n > 0)
            {
                int r = s.Read(b, off, n);
                if (r <= 0) throw new EndOfStreamException();
                off += r; n -= r;
            }
        }

        public static string Hex(byte[] b) { return PcStreamSecure.Sec.Hex(b); }

        public static byte[] Sha256(byte[] b, int off, int n) { return SHA256.HashData(new ReadOnlySpan<byte>(b, off, n)); }
    }
}
