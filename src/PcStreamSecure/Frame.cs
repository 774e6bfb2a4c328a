using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PcStreamSecure
{
    /// <summary>The other end said no, or broke the rules; Why is the short reason.</summary>
    public sealed class Refused : Exception
    {
        public readonly string Why;
        public Refused(string why) : base(why) { Why = why; }
    }

    /// <summary>
    /// One message on a tunnel: a 4-byte big-endian length, then that many bytes of UTF-8 JSON
    /// holding one object.
    /// </summary>
    public static class Frame
    {
        public const int Max = 1024 * 1024;

        public static void Write(Stream s, object w, Dictionary<string, object> m)
        {
            byte[] body = Encoding.UTF8.GetBytes(Sec.Json.Serialize(m));
            var all = new byte[4 + body.Length];
            all[0] = (byte)(body.Length >> 24); all[1] = (byte)(body.Length >> 16);
            all[2] = (byte)(body.Length >> 8); all[3] = (byte)body.Length;
            Buffer.BlockCopy(body, 0, all, 4, body.Length);
            lock (w) { s.Write(all, 0, all.Length); s.Flush(); }
        }

        public static Dictionary<string, object> Read(Stream s)
        {
            var h = new byte[4];
            PcStreamTransfer.Wire.ReadExact(s, h, 0, 4);
            int n = (h[0] << 24) | (h[1] << 16) | (h[2] << 8) | h[3];
            if (n <= 0 || n > Max) throw new Refused("frame");
            var b = new byte[n];
            PcStreamTransfer.Wire.ReadExact(s, b, 0, n);
            Dictionary<string, object> m;
            try { m = Sec.Json.DeserializeObject(Encoding.UTF8.GetString(b)) as Dictionary<string, object>; }
            catch (ArgumentException) { m = null; }
            if (m == null) throw new Refused("frame");
            return m;
        }

        /// <summary>{ "t": t, k1: v1, k2: v2, ... }</summary>
        public static Dictionary<string, object> Msg(string t, params object[] kv)
        {
            var m = new Dictionary<string, object> { { "t", t } };
            for (int i = 0; i + 1 < kv.Length; i += 2) m[(string)kv[i]] = kv[i + 1];
            return m;
        }

        /// <summary>The string under k, or "" when it is missing or not a string.</summary>
        public static string Str(Dictionary<string, object> d, string k)
        {
            object o;
            return d != null && d.TryGetValue(k, out o) && o is string ? (string)o : "";
        }
    }

    /// <summary>This build's version tag, and the relay server's word that a newer one is needed.</summary>
    public static class AppVersion
    {
        public static string Name = "";

        /// <summary>The version the server asked for, kept so the program can tell the user.</summary>
        public static volatile string Needed = "";

        public static string Tag(string uri)
        {
            return uri + (uri.Contains("?") ? "&" : "?") + "v=" + Uri.EscapeDataString(Name);
        }

        public static bool IsUpdate(Dictionary<string, object> m) { return m != null && Frame.Str(m, "type") == "update"; }

        public static void Need(Dictionary<string, object> m) { Needed = Frame.Str(m, "version"); }
    }
}
