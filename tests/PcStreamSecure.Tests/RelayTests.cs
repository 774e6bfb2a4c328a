/*
 * Tests the PC side of the relay (Relay, fed by the gate) and the device side
 * (DeviceDial.ThroughRelay) against a local RelayServer, and also checks how a remote room file is
 * parsed. Both sides meet in one room, named by a 64-character id inside the wss address. The
 * device dial retries until the PC has joined, and the files test sends the relay's JSON messages
 * directly from a ClientWebSocket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using PcStreamRelayServer;
using PcStreamSecure;
using Xunit;

namespace PcStreamSecure.Tests
{
    /// <summary>The PC's relay and the device's dial, with the relay server stand-in on localhost.</summary>
    public class RelayTests
    {
        /// <summary>
        /// Room ids here are 64 characters long; the last test shows that a shorter one is
        /// rejected.
        /// </summary>
        static readonly string Room = new string('e', 64);
        static string Uri(string host = "localhost") { return "wss://" + host + "/ws/" + Room; }

        static DeviceDial.SslHolder Dial(Pc pc)
        {
            DeviceDial.SslHolder h = null;
            // Only an IOException counts as the PC not being there yet, so any other error fails
            // the test at once; the retrying gives up after 30 seconds.
            T.Until(() => { try { h = DeviceDial.ThroughRelay(Uri(), pc.Id.Id); return true; } catch (IOException) { return false; } }, 30000, "the PC in the room");
            return h;
        }

        [Fact]
        public void A_device_signs_in_through_the_relay()
        {
            using (var server = new RelayServer(443, null, RelayServer.DefaultCertFile))
            using (var pc = Pc.Paired("mk", p => p.internet = true))
            using (var relay = new Relay(pc.Gate, new[] { Uri() }))
            {
                relay.Start();
                var t = Tunnel.Login(Dial(pc).Stream, T.DeviceId(), pc.Id.Id, () => "secret");
                Assert.True(t.Keyboard);
                // A sign-in through the relay is recorded by the gate as internet.
                Assert.Equal("internet", pc.Gate.Current().Network);
                Assert.Equal("Connected", relay.Status);

                // With connections from outside turned off, the relay lets go.
                pc.Gate.DisconnectAll();
                pc.Commit(d => d.policy.internet = false);
                T.Until(() => relay.Status == "Off");
            }
        }

        [Fact]
        public void A_tunnel_that_starts_with_the_files_mark_reaches_Files()
        {
            using (var server = new RelayServer(443, null, RelayServer.DefaultCertFile))
            using (var pc = Pc.Paired("s", p => p.internet = true))
            using (var relay = new Relay(pc.Gate, new[] { Uri() }))
            using (var ws = new ClientWebSocket())
            {
                string got = null;
                // The files handler reads exactly five bytes, keeps them as text, and writes three
                // bytes back before it returns.
                relay.Files = st => { var b = new byte[5]; Wire(st, b); got = Encoding.ASCII.GetString(b); st.Write(Encoding.ASCII.GetBytes("bye"), 0, 3); };
                relay.Start();
                ws.ConnectAsync(new System.Uri(Uri()), CancellationToken.None).Wait();
                Func<Dictionary<string, object>> receive = () =>
                {
                    var buf = new byte[65536];
                    var r = ws.ReceiveAsync(buf, CancellationToken.None).Result;
                    return (Dictionary<string, object>)Sec.Json.DeserializeObject(Encoding.UTF8.GetString(buf, 0, r.Count));
                };
                Func<string, Dictionary<string, object>> ask = text =>
                {
                    ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    return receive();
                };
                object[] producers = null;
                // Lists until the PC is the only producer in the room, then starts a session with
                // it.
                T.Until(() => (producers = (object[])ask("{\"type\":\"list\"}")["producers"]).Length == 1);
                var started = ask("{\"type\":\"startSession\",\"peerId\":\"" + Frame.Str((Dictionary<string, object>)producers[0], "id") + "\"}");
                Assert.Equal("sessionStarted", started["type"]);
                // The x field holds base64 of FilesMark followed by hello; the message is routed
                // to Files, which sees only hello, with the mark removed.
                string x = Convert.ToBase64String(PcStreamSecure.Relay.FilesMark.Concat(Encoding.ASCII.GetBytes("hello")).ToArray());
                ws.SendAsync(Encoding.UTF8.GetBytes(Sec.Json.Serialize(new Dictionary<string, object> { { "type", "peer" }, { "sessionId", started["sessionId"] }, { "x", x } })),
                    WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                T.Until(() => got != null);
                Assert.Equal("hello", got);

                // The files side's last write, short of a whole batch, goes out before the tunnel ends.
                Dictionary<string, object> m;
                // Other message types are skipped until a peer message or the end of the session
                // arrives.
                do m = receive(); while (Frame.Str(m, "type") != "peer" && Frame.Str(m, "type") != "endSession");
                Assert.Equal("bye", Encoding.ASCII.GetString(Convert.FromBase64String(Frame.Str(m, "x"))));
            }
        }

        /// <summary>
        /// ReadExact fills the whole buffer, so the files handler waits until all five bytes have
        /// arrived.
        /// </summary>
        static void Wire(Stream s, byte[] b) { PcStreamTransfer.Wire.ReadExact(s, b, 0, b.Length); }

        [Fact]
        public void An_update_notice_ends_the_dial()
        {
            using (var server = new RelayServer(8443, "pc-99", RelayServer.DefaultCertFile))
            {
                // A relay server set with an update value refuses the dial with update and leaves
                // that value in AppVersion.Needed.
                var e = Assert.Throws<Refused>(() => DeviceDial.ThroughRelay(Uri("localhost:8443"), new string('a', 64)));
                Assert.Equal("update", e.Why);
                Assert.Equal("pc-99", AppVersion.Needed);
            }
        }

        [Fact]
        public void RemoteRoom_keeps_only_well_formed_addresses()
        {
            string f = Path.Combine(T.Dir(), "remote.json");
            // altSignallerUris is one comma-separated string. The plain ws address and the
            // uppercase host are dropped, b.example is kept after relay.example, and the stun
            // prefix is stripped.
            File.WriteAllText(f, "{\"signallerUri\":\"wss://relay.example/ws/" + Room + "\",\"altSignallerUris\":\"ws://plain/ws/" + Room
                + ", wss://UPPER/ws/" + Room + ",wss://b.example/ws/" + Room + "\",\"stunServer\":\"stun://stun.example:3478\"}");
            var r = RemoteRoom.Load(f);
            Assert.Equal(new[] { "relay.example", "b.example" }, r.Hosts);
            Assert.Equal(Room, r.Room);
            Assert.Equal("stun.example:3478", r.Stun);

            // A room that is not 64 characters long, or a file that is not JSON, gives null
            // instead of an exception.
            File.WriteAllText(f, "{\"signallerUri\":\"wss://relay.example/ws/short\",\"stunServer\":\"stun://stun.example:3478\"}");
            Assert.Null(RemoteRoom.Load(f));
            File.WriteAllText(f, "not json");
            Assert.Null(RemoteRoom.Load(f));
        }
    }
}
