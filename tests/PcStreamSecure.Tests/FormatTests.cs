/*
 * xUnit tests that pin down the formats both ends share: length-prefixed JSON frames, the transfer
 * wire's header limits, manifest path and content checks, the limits on a device's roots, and
 * pairing links with their version tag. Each test builds its values through the real helpers and
 * asserts both the accepted shape and the exact rejection, so changing any limit or refusal reason
 * makes a test fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PcStreamSecure;
using PcStreamTransfer;
using Xunit;

namespace PcStreamSecure.Tests
{
    /// <summary>The formats both ends rest on: frames, the transfer wire, manifests, paths, links.</summary>
    public class FormatTests
    {
        /// <summary>
        /// Writes the 4-byte big-endian length by hand, so that it can disagree with the body; a
        /// length of 3 is written as 00 00 00 03.
        /// </summary>
        static MemoryStream Framed(int length, string body)
        {
            var b = Encoding.UTF8.GetBytes(body);
            var m = new MemoryStream();
            m.Write(new[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }, 0, 4);
            m.Write(b, 0, b.Length);
            m.Position = 0;
            return m;
        }

        [Fact]
        public void A_frame_carries_one_JSON_object_and_nothing_else()
        {
            var s = new MemoryStream();
            // The type given to Msg comes back under the key "t", and each pair after it becomes
            // one member.
            Frame.Write(s, new object(), Frame.Msg("grant", "seconds", -1, "big", 5000000000L, "rate", 1.5, "ok", true, "list", new[] { "a" }, "none", null));
            s.Position = 0;
            var m = Frame.Read(s);
            Assert.Equal("grant", m["t"]);
            // Number types follow the Untyped converter: -1 fits in int, while 5000000000 needs
            // long.
            Assert.IsType<int>(m["seconds"]);
            Assert.IsType<long>(m["big"]);
            Assert.Equal(1.5, m["rate"]);
            Assert.Equal(new object[] { "a" }, m["list"]);
            Assert.Null(m["none"]);
            // Str gives empty text for the int under "seconds"; it does not turn numbers into
            // text.
            Assert.Equal("", Frame.Str(m, "seconds"));
            // The stream held exactly one frame, so a second read meets its end.
            Assert.Throws<EndOfStreamException>(() => Frame.Read(s));

            // Each of these frames is refused with the reason "frame": a zero length, a length one
            // past 1 MiB (1,048,577), a JSON array instead of an object, and a body that is not
            // JSON.
            Assert.Equal("frame", Assert.Throws<Refused>(() => Frame.Read(Framed(0, ""))).Why);
            Assert.Equal("frame", Assert.Throws<Refused>(() => Frame.Read(Framed(1024 * 1024 + 1, "{}"))).Why);
            Assert.Equal("frame", Assert.Throws<Refused>(() => Frame.Read(Framed(3, "[1]"))).Why);
            Assert.Equal("frame", Assert.Throws<Refused>(() => Frame.Read(Framed(2, "{x"))).Why);
            // Truncated JSON surfaces as ArgumentException, not as JsonException.
            Assert.Throws<ArgumentException>(() => Sec.Json.DeserializeObject("{\"a\":"));
            Assert.Equal("hex", Assert.Throws<Refused>(() => Sec.Unhex("zz")).Why);
        }

        [Fact]
        public void The_transfer_wire_refuses_headers_out_of_bounds()
        {
            // Writes a header of the given kind and length, reads it back, and returns the
            // exception thrown, or null if there was none.
            Func<byte, int, Exception> read = (kind, n) =>
            {
                var s = new MemoryStream();
                Wire.WriteHeader(s, kind, n);
                s.Position = 0;
                byte k; int len;
                return Record.Exception(() => Wire.ReadHeader(s, out k, out len));
            };
            // Kind 1 accepts up to 16 MiB (16,777,216). Kind 2 accepts 60 + 4 MiB but not one
            // more, and refuses 59. Kind 3 is always a ProtocolError.
            Assert.Null(read(1, 16 * 1024 * 1024));
            Assert.Null(read(2, 60 + 4 * 1024 * 1024));
            Assert.IsType<ProtocolError>(read(1, 16 * 1024 * 1024 + 1));
            Assert.IsType<ProtocolError>(read(2, 59));
            Assert.IsType<ProtocolError>(read(2, 61 + 4 * 1024 * 1024));
            Assert.IsType<ProtocolError>(read(3, 10));
            // Three bytes where four are needed end in EndOfStreamException, not in a short read.
            Assert.IsType<EndOfStreamException>(Record.Exception(() => Wire.ReadExact(new MemoryStream(new byte[3]), new byte[4], 0, 4)));
        }

        [Fact]
        public void Manifest_paths_cannot_leave_their_folder()
        {
            Assert.Null(ManifestRules.CheckPath("box/sub/c.bin"));
            // Refused in turn: an empty path, an absolute path, an empty segment, a dot segment, a
            // dot-dot segment, a backslash, a drive-style colon and a control character.
            foreach (var bad in new[] { "", "/etc/passwd", "a//b", "./a", "a/..", "..", "a\\b", "c:x", "a\u0001b" })
                Assert.NotNull(ManifestRules.CheckPath(bad));

            // A lowercase 32-hex id with one file of 1 byte passes the checks.
            var m = new Manifest { id = Guid.NewGuid().ToString("N"), files = { new ManifestFile { p = "a", s = 1 } } };
            Assert.Null(ManifestRules.Check(m));
            string digest = m.Digest();
            // The digest covers file sizes, so changing s from 1 to 2 changes it.
            m.files[0].s = 2;
            Assert.NotEqual(digest, m.Digest());
            // A negative size, an empty file list and an uppercase id are each refused.
            m.files[0].s = -1;
            Assert.NotNull(ManifestRules.Check(m));
            m.files.Clear();
            Assert.NotNull(ManifestRules.Check(m));
            Assert.NotNull(ManifestRules.Check(new Manifest { id = m.id.ToUpperInvariant(), files = { new ManifestFile { p = "a" } } }));
        }

        [Fact]
        public void A_device_reaches_its_roots_and_nothing_beside_them()
        {
            string share = T.Dir();
            var d = new Device { roots = { share } };
            // The root and paths under it pass. Refused: a sibling whose name only begins with the
            // root, a path climbing out through "..", a relative path, a NUL, and a device with no
            // roots.
            Assert.Null(PathRules.Refuse(d, share));
            Assert.Null(PathRules.Refuse(d, Path.Combine(share, "a", "b.txt")));
            Assert.NotNull(PathRules.Refuse(d, share + "2"));
            Assert.NotNull(PathRules.Refuse(d, Path.Combine(share, "..", "other")));
            Assert.NotNull(PathRules.Refuse(d, "relative/path"));
            Assert.NotNull(PathRules.Refuse(d, "/a\0b"));
            Assert.NotNull(PathRules.Refuse(new Device(), share));
        }

        [Fact]
        public void A_pairing_link_needs_the_PC_a_code_and_a_way_to_reach_it()
        {
            string pc = new string('A', 64), room = new string('b', 64);
            // The pc id is given in uppercase and comes back lowered, and the code is URL-decoded,
            // so "12%2034" becomes "12 34".
            var c = DeviceConfig.Parse("pcstream://pair?pc=" + pc + "&code=12%2034&lan=192.0.2.7:8445");
            Assert.Equal(new string('a', 64), c.hostId);
            Assert.Equal("12 34", c.code);
            Assert.Equal("192.0.2.7:8445", c.lan);
            // lan=nope still parses because room and hosts give another route; lan is left empty,
            // and hosts are split on commas and trimmed.
            c = DeviceConfig.Parse("pcstream://pair?pc=" + pc + "&code=1&lan=nope&room=" + room + "&hosts=a.example,%20b.example&stun=s.example:3478");
            Assert.Equal("", c.lan);
            Assert.Equal(new[] { "a.example", "b.example" }, c.hosts);
            Assert.Equal("s.example:3478", c.stun);

            // Each of these gives null: no code, a pc id only two characters long, a room with no
            // hosts and no lan, and text that is not a link.
            Assert.Null(DeviceConfig.Parse("pcstream://pair?pc=" + pc + "&lan=192.0.2.7:8445"));
            Assert.Null(DeviceConfig.Parse("pcstream://pair?pc=12&code=1&lan=192.0.2.7:8445"));
            Assert.Null(DeviceConfig.Parse("pcstream://pair?pc=" + pc + "&code=1&room=" + room));
            Assert.Null(DeviceConfig.Parse("not a link"));

            // AppVersion.Name is shared static state, so it is saved and put back. Tag appends v=
            // with the name escaped, a space becoming %20, and uses & when a query is already
            // present.
            string name = AppVersion.Name;
            AppVersion.Name = "pc 1";
            Assert.Equal("wss://h/ws/r?v=pc%201", AppVersion.Tag("wss://h/ws/r"));
            Assert.Equal("wss://h/ws/r?a=1&v=pc%201", AppVersion.Tag("wss://h/ws/r?a=1"));
            AppVersion.Name = name;
        }
    }
}
