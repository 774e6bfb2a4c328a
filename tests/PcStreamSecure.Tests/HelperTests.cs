/*
 * Runs the viewer helper as a child process and talks to it through its line protocol: Say sends a
 * command, Expect waits for a line, and Seen keeps every line received so far. The PC side is a
 * HostRun, which takes orders and prints lines of its own. Commands carry their text in base64,
 * pairing goes through host.Pair, and the helper reports back with STATE, URI, RIGHTS, FILE and
 * similar lines. Several tests also open the local viewer page that the helper serves through
 * WsPeer and drive its JSON messages, while the owner's side is changed with Apply or host.Order.
 * Each helper gets a data folder from T.Dir, where its identity and pairing are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PcStreamRelayServer;
using PcStreamSecure;
using Xunit;

namespace PcStreamSecure.Tests
{
    /// <summary>The helper as the shell drives it, with the host stand-in as the PC.</summary>
    public class HelperTests
    {
        /// <summary>
        /// The sign-in command, with the password that the paired devices in these tests use,
        /// encoded in base64.
        /// </summary>
        static readonly string Password = "CONNECT " + HelperProc.B64("secret");

        /// <summary>An owner's settings file, applied with the host's own order.</summary>
        static void Apply(HostRun host, Action<StoreData> change)
        {
            // Starts from the host's current store so the change lands on its present settings,
            // then hands the file over through the apply order, whose answer must end in ok.
            var d = host.Host.Store.Load();
            change(d);
            string f = Path.Combine(T.Dir(), "settings.json");
            File.WriteAllText(f, Sec.Json.Serialize(new ApplyPayload { store = d }));
            Assert.EndsWith("ok", host.Order("apply " + f));
            // The gate reads the store again every quarter second.
            Thread.Sleep(600);
        }

        /// <summary>The viewer page's next message of this type, the others skipped.</summary>
        static Dictionary<string, object> Next(WsPeer page, string type)
        {
            while (true)
            {
                // Messages of other types are dropped, so anything that arrives before the wanted
                // type is lost to the caller.
                var m = (Dictionary<string, object>)Sec.Json.DeserializeObject(page.Receive());
                if (Frame.Str(m, "type") == type) return m;
            }
        }

        [Fact]
        public void Start_makes_an_identity_once_and_forget_drops_it()
        {
            string data = T.Dir();
            // Nothing to forget yet.
            using (var h = new HelperProc(data, "--forget")) Assert.Equal(0, h.Exit());
            // A first start with no identity reports unpaired. STATUS gets no answer line while
            // unpaired, since Seen holds only the state and the QUIT echo.
            using (var h = new HelperProc(data))
            {
                h.Expect("STATE unpaired");
                h.Say("STATUS");
                h.Say("QUIT");
                h.Expect("QUIT");
                Assert.Equal(new[] { "STATE unpaired", "QUIT" }, h.Seen);
                Assert.Equal(0, h.Exit());
            }
            // The identity made by that start lives under PCStreamViewer in the data folder, and a
            // second start reads it back unchanged.
            byte[] first = File.ReadAllBytes(Path.Combine(data, "PCStreamViewer", "identity.dat"));
            using (var h = new HelperProc(data))
            {
                h.Expect("STATE unpaired");
                Assert.Equal(first, File.ReadAllBytes(h.IdentityFile));
            }
            // Forget removes the file, so the next start makes a new identity with different
            // bytes.
            using (var h = new HelperProc(data, "--forget")) Assert.Equal(0, h.Exit());
            Assert.False(File.Exists(Path.Combine(data, "PCStreamViewer", "identity.dat")));
            using (var h = new HelperProc(data))
            {
                h.Expect("STATE unpaired");
                Assert.NotEqual(first, File.ReadAllBytes(h.IdentityFile));
            }
        }

        [Fact]
        public void Pair_with_the_owners_approval_then_forget()
        {
            string data = T.Dir();
            using (var host = new HostRun())
            {
                host.Host.Gate.PcName = "Study PC";
                using (var h = new HelperProc(data))
                {
                    // A link with the right scheme but these query values is refused before any
                    // dial, and the helper stays unpaired.
                    h.Say("PAIR pcstream://pair?pc=12&code=1");
                    h.Expect("ERROR bad-link");
                    h.Expect("STATE unpaired");
                    // A well-formed link with a wrong code dials once and fails with the gate's
                    // pairing-code reason.
                    h.Say("PAIR " + host.Host.Link("wrong"));
                    h.Expect("STATE dialing 1");
                    h.Expect("ERROR pairing-code");

                    // host.Pair gives the approval; the helper then reports the PC name, the
                    // pairing and idle, in that order.
                    host.Pair(h);
                    Assert.Equal(new[] { "NAME Study PC", "PAIRED Study PC", "STATE idle" }, h.Seen.SkipWhile(l => !l.StartsWith("NAME")).Take(3));
                    h.Say("QUIT");
                    h.Expect("QUIT");
                }
                using (var h = new HelperProc(data))
                {
                    // A restart reads the saved pairing and reports the name before it goes idle.
                    Assert.Equal("NAME Study PC", h.Expect("NAME"));
                    h.Expect("STATE idle");
                    h.Say("FORGET");
                    h.Expect("STATE unpaired");
                }
                // After FORGET, even a fresh start is unpaired.
                using (var h = new HelperProc(data)) h.Expect(l => l == "STATE unpaired");
            }
        }

        [Fact]
        public void Connect_signs_in_and_carries_the_viewer_page_to_the_engine()
        {
            using (var host = new HostRun())
            using (var h = new HelperProc(T.Dir()))
            {
                // The device is paired with rights mk, and the returned id is used later to change
                // those rights.
                string id = host.Pair(h, "mk");
                // The helper refuses an empty password itself. A wrong password reaches the gate,
                // and the helper then falls back to idle.
                h.Say("CONNECT ");
                h.Expect("ERROR need-password");
                h.Say("CONNECT " + HelperProc.B64("wrong"));
                h.Expect("ERROR password");
                h.Expect("STATE idle");

                h.Say(Password);
                h.Expect("STATE signing-in");
                h.Expect("RIGHTS 1 1 0");
                // Substring(4) drops the URI prefix and its space, leaving the ws address of the
                // viewer page served on loopback.
                var uri = new Uri(h.Expect("URI ws://127.0.0.1:").Substring(4));

                using (var c = new TcpClient())
                {
                    c.Connect(IPAddress.Loopback, uri.Port);
                    var page = WsPeer.Connect(c.GetStream(), uri.AbsolutePath);
                    Func<string, Dictionary<string, object>> next = type => Next(page, type);
                    // The page's exchange runs in this order: welcome, register as a listener,
                    // list the producers (the PC appears with id pc), start a session, then
                    // receive the PC's offer for that session.
                    next("welcome");
                    page.Send("{\"type\":\"setPeerStatus\",\"roles\":[\"listener\"],\"meta\":null}");
                    next("peerStatusChanged");
                    page.Send("{\"type\":\"list\"}");
                    Assert.Equal("pc", Frame.Str((Dictionary<string, object>)((object[])next("list")["producers"])[0], "id"));
                    page.Send("{\"type\":\"startSession\",\"peerId\":\"pc\"}");
                    string sid = Frame.Str(next("sessionStarted"), "sessionId");
                    var offer = next("peer");
                    Assert.Equal("offer", Frame.Str((Dictionary<string, object>)offer["sdp"], "type"));
                    Assert.Equal(sid, offer["sessionId"]);
                    // The answer is carried through to the engine, and the host prints it along
                    // with the text it received.
                    page.Send("{\"type\":\"peer\",\"sessionId\":\"" + sid + "\",\"sdp\":{\"type\":\"answer\",\"sdp\":\"v=0 viewer\"}}");
                    host.Printed(l => l.StartsWith("ENGINE got") && l.Contains("v=0 viewer"));

                    // A second page opens and closes again, as a reload does. The answer to this
                    // list goes to it after it has gone, and the session goes on: the rights change
                    // below still reaches the shell.
                    using (var gone = new TcpClient()) { gone.Connect(IPAddress.Loopback, uri.Port); WsPeer.Connect(gone.GetStream(), uri.AbsolutePath).Receive(); }
                    // Half a second lets the closed page's connection end before the list goes
                    // out.
                    Thread.Sleep(500);
                    page.Send("{\"type\":\"list\"}");
                }

                // The owner changes the rights; the shell hears of it.
                Assert.Equal("ok", host.Order("approve " + id + " mg"));
                h.Expect("RIGHTS 1 0 1 changed");
                h.Say("DISCONNECT");
                // A bare URI line withdraws the page address before the helper goes idle; the test
                // then waits for the gate to drop the session.
                h.Expect("URI ");
                h.Expect("STATE idle");
                T.Until(() => host.Host.Gate.Current() == null);

                h.Say(Password);
                h.Expect("URI ws://");
                // CANCEL, sent just after the address appears, also withdraws it and returns the
                // helper to idle.
                h.Say("CANCEL");
                h.Expect(l => l == "URI ");
                h.Expect("STATE idle");

                h.Say(Password);
                h.Expect("URI ws://");
                T.Until(() => host.Host.Gate.Current() != null);
                // An owner disconnect reaches the helper as ENDED with the gate's reason.
                host.Order("disconnect");
                h.Expect(l => l == "URI ");
                h.Expect("ENDED owner-disconnect");
                h.Expect("STATE idle");

                // The viewer's side is lost while it streams: the engine is stopped.
                h.Say(Password);
                uri = new Uri(h.Expect("URI ws://").Substring(4));
                using (var c = new TcpClient())
                {
                    c.Connect(IPAddress.Loopback, uri.Port);
                    var page = WsPeer.Connect(c.GetStream(), uri.AbsolutePath);
                    page.Send("{\"type\":\"startSession\",\"peerId\":\"pc\"}");
                    Next(page, "peer");
                    // Disposing the helper once the offer has arrived cuts the viewer's side, and
                    // the host reports the engine stopped.
                    h.Dispose();
                    host.Printed(l => l == "ENGINE killed connection-lost");
                }
            }
        }

        [Fact]
        public void A_lost_tunnel_is_resumed_with_the_ticket()
        {
            using (var host = new HostRun())
            using (var lan = new Forwarder(host.Host.LanPort))
            using (var h = new HelperProc(T.Dir()))
            {
                // The link is rewritten to the Forwarder's port so the test can cut the LAN path
                // under a live session.
                host.Pair(h, "m", link => link.Replace(":" + host.Host.LanPort, ":" + lan.Port));
                // A 10-second reconnect window bounds how long the resume may take.
                Apply(host, d => d.policy.reconnectSeconds = 10);
                h.Say(Password);
                string first = h.Expect("URI ws://");
                h.Expect("FILES connected");
                var session = host.Host.Gate.Current();
                // After the cut, the helper withdraws the address, reconnects and serves a new
                // one. The session's StartedUtc is unchanged, so the session was resumed, not
                // started again.
                lan.Cut();
                h.Expect(l => l == "URI ");
                h.Expect("STATE reconnecting");
                Assert.NotEqual(first, h.Expect("URI ws://"));
                Assert.Equal(session.StartedUtc, host.Host.Gate.Current().StartedUtc);

                // No dial gets through before the window closes: the session is over, its file link too.
                lan.Dispose();
                h.Expect("ERROR unreachable");
                h.Expect("FILES off");
            }
        }

        [Fact]
        public void Status_says_sharing_or_busy_with_whom()
        {
            using (var host = new HostRun())
            using (var h = new HelperProc(T.Dir()))
            {
                host.Pair(h);
                // While sharing with nobody connected, the two tab-separated fields after the
                // state are empty.
                Assert.Equal("PCSTATUS sharing\t\t", h.Ask("STATUS", "PCSTATUS"));

                // Another device holds the session.
                Apply(host, d => d.devices.Add(T.Rights(T.DeviceId(), "m")));
                bool direct;
                Tunnel.Login(DeviceDial.Open(new DeviceConfig { hostId = host.Host.Id.Id, lan = "127.0.0.1:" + host.Host.LanPort }, out direct).Stream, T.DeviceId(), host.Host.Id.Id, () => "secret");
                // The gate answers status at most once a second, so the next ask waits a little
                // longer than that.
                Thread.Sleep(1100);
                // The busy status names the other device.
                Assert.Equal("PCSTATUS busy\tTest device\t", h.Ask("STATUS", "PCSTATUS busy"));
            }
        }

        [Fact]
        public void Files_go_both_ways_and_the_list_follows_them()
        {
            string dest = T.Dir(), pcDest = T.Dir(), src = T.Dir();
            using (var host = new HostRun())
            using (var h = new HelperProc(T.Dir()))
            {
                host.Pair(h, "mks");
                // DEST sets, in base64, the folder that offers from the PC are accepted into, and
                // the helper echoes it back.
                h.Say("DEST " + HelperProc.B64(dest));
                Assert.Equal("FILEDEST " + dest, h.Expect("FILEDEST " + dest));
                h.Say(Password);
                h.Expect("URI ws://");
                h.Expect("FILES connected");

                // To the PC.
                File.WriteAllText(Path.Combine(src, "to-pc.txt"), "from the viewer");
                // SEND takes base64 text made of lines, here one line of f_ followed by a path.
                // The host prints an OFFER with an id, and the test accepts it into pcDest.
                h.Say("SEND " + HelperProc.B64("f_" + Path.Combine(src, "to-pc.txt") + "\n"));
                string offered = host.Printed(l => l.StartsWith("OFFER ")).Split(' ')[1];
                host.Order("accept " + offered + " " + pcDest);
                T.Until(() => File.Exists(Path.Combine(pcDest, "to-pc.txt")));
                Assert.Equal("from the viewer", File.ReadAllText(Path.Combine(pcDest, "to-pc.txt")));

                // From the PC, accepted into DEST.
                File.WriteAllText(Path.Combine(src, "to-viewer.txt"), "from the PC");
                string id = host.Order("send " + Path.Combine(src, "to-viewer.txt")).Split(' ')[1];
                Assert.Equal("FILEOFFER " + id, h.Expect("FILEOFFER"));
                h.Say("FILE accept " + id);
                // The done line carries 11 twice, the length of "from the PC", and it ends with
                // the destination folder.
                h.Expect(l => l.StartsWith("FILE " + id + "\tdone\t0\t11\t11\t1\t1\t0\t") && l.EndsWith("\t" + dest));
                Assert.Equal("from the PC", File.ReadAllText(Path.Combine(dest, "to-viewer.txt")));
                h.Say("FILE clear " + id);
                // Waits for a FILESEND whose preceding line no longer names the cleared id, which
                // shows the list has dropped it.
                h.Expect(l => l == "FILESEND" && !h.Seen[h.Seen.Count - 2].Contains(id));

                string other = host.Order("send " + Path.Combine(src, "to-pc.txt")).Split(' ')[1];
                h.Expect("FILEOFFER " + other);
                // Cancelling an offer from the viewer also cancels the transfer on the PC's side.
                h.Say("FILE cancel " + other);
                h.Expect("FILE " + other + "\tcancelled");
                T.Until(() => host.Host.Files.Find(other).State == PcStreamTransfer.TState.Cancelled);
            }
        }

        [Fact]
        public void Through_the_relay_when_the_LAN_does_not_answer()
        {
            // A local relay server on port 443, with no update notice.
            using (var relayServer = new RelayServer(443, null, RelayServer.DefaultCertFile))
            {
                string remote = Path.Combine(T.Dir(), "remote.json");
                // The host is given a remote room made of 64 d characters on localhost.
                File.WriteAllText(remote, "{\"signallerUri\":\"wss://localhost/ws/" + new string('d', 64) + "\"}");
                using (var host = new HostRun(remote))
                using (var h = new HelperProc(T.Dir()))
                {
                    // Connections from outside are turned on, and the test waits until the host's
                    // relay has joined.
                    Apply(host, d => d.policy.internet = true);
                    T.Until(() => host.Host.Relay.Status == "Connected");
                    // Dropping the lan part of the link leaves the relay as the only path, and the
                    // gate records it as internet.
                    host.Pair(h, "mk", link => link.Replace("&lan=127.0.0.1:" + host.Host.LanPort, ""));
                    h.Say(Password);
                    h.Expect("RIGHTS 1 1 0");
                    h.Expect("URI ws://");
                    Assert.Equal("internet", host.Host.Gate.Current().Network);
                    h.Say("DISCONNECT");
                    h.Expect("STATE idle");
                    Assert.Equal("PCSTATUS sharing\t\t", h.Ask("STATUS", "PCSTATUS"));

                    // A relay server restarted with the value pc-99 makes the next sign-in fail
                    // with update.
                    relayServer.Dispose();
                    using (new RelayServer(443, "pc-99", RelayServer.DefaultCertFile))
                    {
                        h.Say(Password);
                        h.Expect("ERROR update");
                    }
                }
            }
        }
    }
}
