using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace PcStreamSecure
{
    /// <summary>
    /// Keeps one WebSocket to the internet server and carries every session the server starts as a
    /// tunnel, which goes either to the files handler or to the gate.
    /// </summary>
    public sealed class Relay : IDisposable {
        readonly Gate gate;
        readonly string[] uris;
        readonly Dictionary<string, MessageStream> tunnels = new Dictionary<string, MessageStream>();
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        volatile bool stop;
        ClientWebSocket ws;

        /// <summary>How many tunnels one computer behind the server may hold open at once</summary>
        public const int MaxTunnels = 8;

        /// <summary>How many seconds the server may go without answering before we reconnect</summary>
        const int LinkIdle = 150;

        /// <summary>How much a files tunnel gathers before sending one message</summary>
        public const int FilesPiece = 160 * 1024;

        /// <summary>What a tunnel that carries files starts with</summary>
        public static readonly byte[] FilesMark = System.Text.Encoding.ASCII.GetBytes("SILA-FILES1\n");

        public Relay(Gate gate, string[] uris) { this.gate = gate; this.uris = uris; }
        public volatile string Status = "Off";
        long lastHeard;                 // when the server last sent anything: a message, or the answer to a ping or a list
        volatile bool updateWanted;     // the server wants a newer build - wait much longer before trying again
        bool listTried;                 // a list is asked once after the server has been quiet for two minutes

        public void Start() { new Thread(Loop) { IsBackground = true, Name = "gate-relay" }.Start(); }

        /// <summary>Serves a tunnel that opened with FilesMark</summary>
        public Action<Stream> Files;

        public void Dispose() {
            stop = true;
            try { if (ws != null) ws.Abort(); } catch (ObjectDisposedException) { }
        }

        void Loop() {
            int next = 0;
            while (!stop) {
                if (!gate.InternetAllowed) { Status = "Off"; Thread.Sleep(1000); continue; }
                // uris must hold at least one entry, or the modulo throws. Each attempt moves to
                // the next address, so one that keeps failing is not retried straight away.
                var uri = uris[next++ % uris.Length];   // rotate past a server that is down or taken
                try { Status = "Connecting"; RunOnce(uri); }
                catch (Exception e) when (e is WebSocketException || e is IOException || e is AggregateException || e is ObjectDisposedException || e is InvalidOperationException) {
                    Status = "Cannot reach the internet server";
                }
                // The tunnels of a connection that has gone away end with it.
                lock (tunnels) { foreach (var t in tunnels.Values) t.Dispose(); tunnels.Clear(); }
                // The wait between attempts is 10 × 500 ms = 5 s, or 1200 × 500 ms = 10 minutes
                // once an update is wanted. It checks stop every half second, so Dispose ends the
                // loop within about 500 ms.
                for (int i = 0; i < (updateWanted ? 1200 : 10) && !stop; i++) Thread.Sleep(500);
            }
        }

        void RunOnce(string uri) {
            using (ws = new ClientWebSocket()) {
                // Wait returns false on timeout without throwing, so the state check below is what
                // turns a slow connect into an error. A failed connect surfaces as the
                // AggregateException that Loop catches.
                ws.ConnectAsync(new Uri(AppVersion.Tag(uri)), System.Threading.CancellationToken.None).Wait(15000);
                if (ws.State != WebSocketState.Open) throw new IOException("no connection");
                Status = "Connected";

                Send(new Dictionary<string, object> {
                    { "type", "setPeerStatus" },
                    { "roles", new[] { "producer" } },
                    { "meta", new Dictionary<string, object> { { "name", "PC Stream (update the app)" } } }
                });

                var buf = new byte[256 * 1024];
                // The idle clock restarts on every connection, so the silence of an earlier server
                // does not count here.
                lastHeard = Environment.TickCount;
                int nextPing = Environment.TickCount + 60000;

                while (ws.State == WebSocketState.Open && !stop && gate.InternetAllowed) {
                    // One message can arrive in several frames
                    var ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do {
                        var t = ws.ReceiveAsync(new ArraySegment<byte>(buf), System.Threading.CancellationToken.None);
                        // Polling once a second lets stop, pings and idleness be checked while a
                        // receive is pending. A ping goes out every 60 s, a list is asked once
                        // after 120 s of silence, and the link is given up after LinkIdle (150 s).
                        while (!t.Wait(1000)) {                         // a dead connection must not wedge us
                            if (stop || !gate.InternetAllowed) return;
                            // Our own ping keeps an idle connection open.
                            if (Environment.TickCount - nextPing > 0) { nextPing = Environment.TickCount + 60000; SendRaw("ping"); }
                            // listTried keeps the list from being resent every second. A pong or a
                            // list answer clears it again.
                            if (Environment.TickCount - lastHeard > 120 * 1000 && !listTried) { listTried = true; Send(new Dictionary<string, object> { { "type", "list" } }); }
                            // Throwing ends RunOnce and the using disposes the socket; Loop then
                            // drops every tunnel and moves on to the next address.
                            if (Environment.TickCount - lastHeard > LinkIdle * 1000) throw new IOException("the server stopped answering");
                        }
                        r = t.Result;
                        // Whatever arrives shows the server is still there, however busy the link.
                        lastHeard = Environment.TickCount;
                        if (r.MessageType == WebSocketMessageType.Close) return;
                        ms.Write(buf, 0, r.Count);
                        // A message over 512 KiB drops the whole connection, not just that
                        // message.
                        if (ms.Length > 512 * 1024) throw new IOException("message too large");
                    } while (!r.EndOfMessage);
                    // Messages are handled one at a time on this thread, so a tunnel is fed its
                    // chunks in the order the server sent them.
                    OnMessage(Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
        }

        /// <summary>
        /// Reads the first bytes of a tunnel: one that starts with FilesMark goes to Files, anything
        /// else goes to the gate with those bytes put back in front.
        /// </summary>
        void Route(MessageStream st) {
            var head = new byte[FilesMark.Length];
            int got = 0;
            // A tunnel that ends before the whole mark has arrived is closed without reaching
            // Files or the gate.
            while (got < head.Length) { int n = st.Read(head, got, head.Length - got); if (n <= 0) return; got += n; }
            bool files = true;
            for (int i = 0; i < head.Length; i++) if (head[i] != FilesMark[i]) { files = false; break; }
            if (files) {
                var f = Files;
                // Files is read once into a local, so a change between the check and the call does
                // not matter. File tunnels are refused while internet use is off.
                if (f == null || !gate.InternetAllowed) return;
                // Setting BatchBytes before handing over makes file data go out in messages of up
                // to 160 KiB. Gate tunnels keep 0 and send each Write in 16 KiB pieces.
                st.BatchBytes = FilesPiece; f(st); return;
            }
            // The consumed mark bytes are given back, so the gate reads the tunnel from its first
            // byte.
            gate.Handle(new PrefixStream(head, st), "internet", true);
        }

        void Send(Dictionary<string, object> m) { SendRaw(Sec.Json.Serialize(m)); }

        void SendRaw(string text) {
            var bytes = Encoding.UTF8.GetBytes(text);
            // ClientWebSocket allows only one send at a time, and pings, tunnel writers on pool
            // threads and flush timers all send through here.
            sendLock.Wait();
            try {
                var c = ws;
                if (c != null && !c.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None).Wait(15000)) throw new IOException("send timed out");
            }
            catch (AggregateException e) {
                // Callers only ever see IOException for a failed send.
                throw new IOException(e.Message);
            }
            finally { sendLock.Release(); }
        }

        void OnMessage(string text) {
            // A pong and a list answer both count as the server answering, and both re-arm the
            // one-time list request.
            if (text == "pong") { lastHeard = Environment.TickCount; listTried = false; return; }
            Dictionary<string, object> m;
            try { m = Sec.Json.DeserializeObject(text) as Dictionary<string, object>; }
            catch (ArgumentException) { return; }
            if (m == null) return;
            var type = Frame.Str(m, "type");
            var sid = Frame.Str(m, "sessionId");

            // Nothing here sets updateWanted back to false, so from now on every retry waits ten
            // minutes.
            if (AppVersion.IsUpdate(m)) { updateWanted = true; Status = "Update Sila to use it away from home"; AppVersion.Need(m); return; }
            if (type == "list") { lastHeard = Environment.TickCount; listTried = false; return; }

            if (type == "startSession" && sid.Length > 0) {
                MessageStream st;
                lock (tunnels) {
                    // A duplicate id, or a ninth tunnel, is ignored without sending endSession.
                    if (tunnels.Count >= MaxTunnels || tunnels.ContainsKey(sid)) return;
                    st = new MessageStream(delegate(byte[] b) {
                        Send(new Dictionary<string, object> { { "type", "peer" }, { "sessionId", sid }, { "x", Convert.ToBase64String(b) } });
                    });
                    // The tunnel is registered before Route starts, so peer messages that arrive
                    // right after startSession find it.
                    tunnels[sid] = st;
                }
                // Route blocks for the whole session, so it runs on a pool thread and the receive
                // loop stays free.
                ThreadPool.QueueUserWorkItem(delegate(object _) {
                    try { Route(st); }
                    finally {
                        // Removing the tunnel first means any later peer message for this id is
                        // dropped instead of fed to a disposed stream.
                        lock (tunnels) tunnels.Remove(sid);
                        st.Dispose();
                        try { Send(new Dictionary<string, object> { { "type", "endSession" }, { "sessionId", sid } }); }
                        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { /* already closed */ }
                    }
                });
                return;
            }

            MessageStream t;
            lock (tunnels) tunnels.TryGetValue(sid, out t);
            // Messages for an unknown or finished session are dropped.
            if (t == null) return;

            if (type == "peer") {
                // Bad base64 ends that tunnel. Data already queued is still read before the end.
                try { t.Feed(Convert.FromBase64String(Frame.Str(m, "x"))); }
                catch (FormatException) { t.Dispose(); }
            } else if (type == "endSession") t.Dispose();
        }
    }

    /// <summary>
    /// A stream that gives one back what was taken off its front - so a connection can be looked
    /// at before anything is committed to carrying it, without copying the rest of it.
    /// </summary>
    public sealed class PrefixStream : Stream {
        readonly byte[] head; readonly Stream inner; int at;
        public PrefixStream(byte[] head, Stream inner) { this.head = head; this.inner = inner; }
        public override int Read(byte[] b, int o, int n) {
            // The saved head is served first, possibly over several reads, before the inner stream
            // is touched.
            if (at < head.Length) {
                int m = Math.Min(n, head.Length - at);
                Buffer.BlockCopy(head, at, b, o, m); at += m; return m;
            }
            return inner.Read(b, o, n);
        }
        public override void Write(byte[] b, int o, int n) { inner.Write(b, o, n); }
        public override void Flush() { inner.Flush(); }
        /// <summary>
        /// Disposing this also disposes the inner stream.
        /// </summary>
        protected override void Dispose(bool d) { if (d) inner.Dispose(); base.Dispose(d); }
        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position {
            get { throw new NotSupportedException(); } set { throw new NotSupportedException(); }
        }
        public override long Seek(long o, SeekOrigin r) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
    }

    /// <summary>A signed-in connection to a computer: its ticket, its limits and its rights</summary>
    public sealed class Tunnel {
        /// <summary>
        /// W is the lock handed to every Frame.Write on S, so writers on different threads share
        /// one lock.
        /// </summary>
        public readonly object W = new object();
        public Stream S;
        public string Ticket = "";

        /// <summary>How many seconds until you should come back with your ticket</summary>
        public int ReconnectSeconds;

        /// <summary>How many seconds until this ticket stops working</summary>
        public long Seconds;

        /// <summary>What this computer's person said you may do, in the grant the host sent with the ticket</summary>
        public bool Mouse, Keyboard, Gamepad, Send, Download, Browse;

        /// <summary>
        /// TLS, but only to the certificate that computer promised in the pairing link.
        /// </summary>
        public static SslStream Secure(Stream net, Identity me, string pinHostId) {
            var ssl = new SslStream(net, false,
                delegate(object s, X509Certificate c, X509Chain ch, SslPolicyErrors e) {
                    // Only the pinned certificate id decides; chain and name errors are ignored.
                    return c != null && Sec.SameHex(Sec.CertId(c.GetRawCertData()), pinHostId);
                },
                delegate(object s, string h, X509CertificateCollection certs, X509Certificate remote, string[] iss) {
                    return me.Cert;
                });
            // TLS 1.3 only, with no revocation check. The target name is not checked, because the
            // callback above ignores policy errors.
            ssl.AuthenticateAsClient("pcstream", new X509CertificateCollection { me.Cert },
                System.Security.Authentication.SslProtocols.Tls13, false);
            return ssl;
        }

        /// <summary>Raises Refused when the other end turned the connection down or ended it.</summary>
        static void Check(Dictionary<string, object> m) {
            if (Frame.Str(m, "t") == "denied") {
                object v;
                // seconds counts only when it arrives as an int. For example, 30 seconds gives the
                // reason followed by ":30", and 0 gives the reason alone.
                int seconds = m.TryGetValue("seconds", out v) && v is int ? (int)v : 0;
                throw new Refused(Frame.Str(m, "why") + (seconds > 0 ? ":" + seconds : ""));
            }
            if (Frame.Str(m, "t") == "ended") throw new Refused(Frame.Str(m, "why"));
        }

        /// <summary>Takes the ticket and the rights the host granted</summary>
        static void Granted(Tunnel t, Dictionary<string, object> f) {
            Check(f);
            if (Frame.Str(f, "t") != "grant") throw new Refused("bad-server");
            t.Ticket = Frame.Str(f, "ticket");
            // Every value must be present and convertible; a missing key or a non-boolean right
            // throws instead of defaulting.
            t.ReconnectSeconds = Convert.ToInt32(f["reconnectSeconds"]);
            t.Seconds = Convert.ToInt64(f["seconds"]);
            t.Mouse = (bool)f["mouse"]; t.Keyboard = (bool)f["keyboard"]; t.Gamepad = (bool)f["gamepad"]; t.Send = (bool)f["send"]; t.Download = (bool)f["download"]; t.Browse = (bool)f["browse"];
        }

        /// <summary>
        /// Signs in with the password over SRP-6a and checks that the host is bound to this very session.
        /// </summary>
        public static Tunnel Login(Stream tls, string myId, string hostId, Func<string> password, int screenW = 0, int screenH = 0) {
            var t = new Tunnel { S = tls };
            // Both nonces are 32 bytes and both go into Bind, so the binding belongs to this
            // session only.
            var clientNonce = Sec.Random(32);
            // The screen size is sent only when both sides are positive.
            Frame.Write(tls, t.W, screenW > 0 && screenH > 0 ? Frame.Msg("hello", "v", 1, "mode", "session", "nonce", Sec.Hex(clientNonce), "sw", screenW, "sh", screenH) : Frame.Msg("hello", "v", 1, "mode", "session", "nonce", Sec.Hex(clientNonce)));

            var f = Frame.Read(tls);
            Check(f);
            if (Frame.Str(f, "t") != "srp") throw new Refused("bad-server");

            var serverNonce = Sec.Unhex(Frame.Str(f, "nonce"));
            if (serverNonce.Length != 32) throw new Refused("bad-server");

            // The password is asked for only after the host has answered the hello with srp, so a
            // refused hello never prompts.
            var client = new Password.Client(password(), Sec.Unhex(Frame.Str(f, "salt")),
                Convert.ToInt32(f["m"]), Convert.ToInt32(f["i"]), Convert.ToInt32(f["p"]));
            Frame.Write(tls, t.W, Frame.Msg("srp-a", "a", client.A));

            f = Frame.Read(tls);
            Check(f);
            if (Frame.Str(f, "t") != "srp-b") throw new Refused("bad-server");

            Frame.Write(tls, t.W, Frame.Msg("srp-m1", "m1", client.Proof(Frame.Str(f, "b"))));

            f = Frame.Read(tls);
            Check(f);
            if (Frame.Str(f, "t") != "srp-m2") throw new Refused("bad-server");

            var inner = client.Finish(Frame.Str(f, "m2"));
            // The host's binding is checked before ours is sent. The "host" and "device" labels
            // make the two values differ, so one cannot be echoed back as the other.
            if (!Sec.SameHex(Frame.Str(f, "bind"), Password.Bind(inner, "host", hostId, myId, serverNonce, clientNonce)))
                throw new Refused("bad-server");
            Frame.Write(tls, t.W, Frame.Msg("bind", "mac",
                Password.Bind(inner, "device", hostId, myId, serverNonce, clientNonce)));

            Granted(t, Frame.Read(tls));
            return t;
        }

        /// <summary>
        /// Resume skips the password and rests on the ticket alone.
        /// </summary>
        public static Tunnel Resume(Stream tls, string ticket, int screenW = 0, int screenH = 0) {
            var t = new Tunnel { S = tls };
            Frame.Write(tls, t.W, screenW > 0 && screenH > 0 ? Frame.Msg("hello", "v", 1, "mode", "resume", "ticket", ticket, "sw", screenW, "sh", screenH) : Frame.Msg("hello", "v", 1, "mode", "resume", "ticket", ticket));
            Granted(t, Frame.Read(tls));
            return t;
        }

        /// <summary>Raises Refused when the server said no instead.</summary>
        public static void Pair(Stream tls, string code, string name, DeviceConfig into = null) {
            // No Tunnel exists yet, so this lock is local.
            var w = new object();
            Frame.Write(tls, w, Frame.Msg("hello", "v", 1, "mode", "pair", "code", code, "name", name));
            Dictionary<string, object> f;
            do {
                f = Frame.Read(tls);
                Check(f);
                if (Frame.Str(f, "t") == "paired") {
                    if (into != null) into.TakeFromHost(f);
                    return;
                }
            } while (Frame.Str(f, "t") == "pair-wait");
            throw new Refused("bad-server");
        }
    }
}
