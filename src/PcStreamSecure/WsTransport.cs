/*
 * Carries messages between this machine's viewer and a signed-in tunnel. WsPeer does a minimal
 * WebSocket handshake and framing in either role over any Stream. MessageStream turns relayed
 * chunks into a blocking Stream: Feed queues what arrives, Read hands it out, and Write passes
 * bytes to a sender callback, either at once or gathered into batches. ClientProxy listens on
 * loopback at a random-token path, wraps each JSON object the viewer sends in a "sig" frame to the
 * host, and passes the host's "sig" frames back to the newest viewer, so it is built, its Uri
 * handed out, then Start called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace PcStreamSecure {
    /// <summary>Enough of RFC 6455 to carry frames - and to carry nothing else.</summary>
    public sealed class WsPeer {
        /// <summary>
        /// The lock w serializes whole frames, so a pong written from Receive cannot interleave
        /// with a Send from another thread; clientRole decides whether outgoing frames are masked.
        /// </summary>
        readonly Stream s; readonly bool clientRole; readonly object w = new object();

        /// <summary>
        /// Only Accept and Connect build a peer, and only after their handshake has succeeded.
        /// </summary>
        WsPeer(Stream s, bool client) { this.s = s; clientRole = client; }

        /// <summary>Answers the handshake, or gives the connection back refused</summary>
        public static WsPeer Accept(Stream s, Func<string, bool> pathOk) {
            // The header is read one byte at a time, so nothing past the blank line is taken off
            // the stream and the first frame stays readable; a closed stream or a header over
            // about 8 KiB gives null with no answer.
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) {
                int b = s.ReadByte();
                if (b < 0 || head.Length > 8192) return null;
                head.Append((char)b);
            }
            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            string key = null;
            foreach (var ln in lines) {
                // The 18 skipped characters are the header name with its colon; the name matches
                // in any case, and a later Key line overrides an earlier one.
                if (ln.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = ln.Substring(18).Trim();
            }
            // A method other than GET, a missing key or a path that pathOk rejects is answered 403
            // and gives null; the stream stays open for the caller to close.
            if (first.Length < 2 || first[0] != "GET" || key == null || !pathOk(first[1])) {
                var no = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                s.Write(no, 0, no.Length);
                return null;
            }
            string accept;
            // The accept value is base64 of SHA-1 over the client key joined to the fixed GUID
            // below, as RFC 6455 sets out.
            using (var sha = SHA1.Create()) accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + Guid)));
            var yes = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            s.Write(yes, 0, yes.Length);
            s.Flush();
            return new WsPeer(s, false);
        }

        const string Guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>
        /// Sends the client handshake with 16 bytes from Sec.Random as the key, then reads the
        /// answer header the same byte-wise way; any status other than 101 gives null.
        /// </summary>
        public static WsPeer Connect(Stream s, string path) {
            var key = Convert.ToBase64String(Sec.Random(16));
            var req = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
            s.Write(req, 0, req.Length); s.Flush();
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) {
                int b = s.ReadByte();
                if (b < 0 || head.Length > 8192) return null;
                head.Append((char)b);
            }
            if (!head.ToString().StartsWith("HTTP/1.1 101")) return null;
            return new WsPeer(s, true);
        }

        /// <summary>Writes one message (client frames are masked).</summary>
        /// <param name='text'>The text to send.</param>
        public void Send(string text) { Write(1, Encoding.UTF8.GetBytes(text)); }

        /// <summary>
        /// Always one final frame (FIN set) carrying the given opcode.
        /// </summary>
        void Write(int op, byte[] b) {
            using (var m = new System.IO.MemoryStream()) {
                m.WriteByte((byte)(0x80 | op));
                int masked = clientRole ? 0x80 : 0;
                // Length takes one byte below 126, 126 plus two big-endian bytes below 65536, else
                // 127 plus eight bytes whose top four are zero because an int length fits in the
                // low four; 300 bytes gives 0x7E, 0x01, 0x2C.
                if (b.Length < 126) m.WriteByte((byte)(masked | b.Length));
                else if (b.Length < 65536) { m.WriteByte((byte)(masked | 126)); m.WriteByte((byte)(b.Length >> 8)); m.WriteByte((byte)b.Length); }
                else { m.WriteByte((byte)(masked | 127)); for (int i = 7; i >= 0; i--) m.WriteByte((byte)(i >= 4 ? 0 : (b.Length >> (8 * i)))); }
                // A client masks with a fresh four-byte key, XORing a copy so the caller's array
                // is left as it was.
                if (clientRole) {
                    var k = Sec.Random(4); m.Write(k, 0, 4);
                    var c = (byte[])b.Clone(); for (int i = 0; i < c.Length; i++) c[i] ^= k[i % 4]; m.Write(c, 0, c.Length);
                } else m.Write(b, 0, b.Length);
                // The frame is built whole first so it goes out in one locked write.
                var all = m.ToArray();
                lock (w) { s.Write(all, 0, all.Length); s.Flush(); }
            }
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so this loops; a stream that ends mid-frame
        /// raises EndOfStreamException, which Receive turns into null.
        /// </summary>
        void Exact(byte[] b, int n) {
            int got = 0;
            while (got < n) { int r = s.Read(b, got, n - got); if (r <= 0) throw new System.IO.EndOfStreamException(); got += r; }
        }

        /// <summary>Next whole message, or null when the peer has closed.</summary>
        public string Receive() {
            // Joins data fragments until one has FIN set, handling control frames that arrive
            // between them.
            try {
                var msg = new System.IO.MemoryStream();
                while (true) {
                    var h = new byte[2]; Exact(h, 2);
                    int op = h[0] & 15; bool fin = (h[0] & 0x80) != 0; bool masked = (h[1] & 0x80) != 0;
                    long len = h[1] & 127;
                    if (len == 126) { var e = new byte[2]; Exact(e, 2); len = (e[0] << 8) | e[1]; }
                    else if (len == 127) { var e = new byte[8]; Exact(e, 8); len = 0; foreach (var v in e) len = (len << 8) | v; }
                    // A frame or a joined message over 1 MiB gives null, as a close would; a
                    // 64-bit length with its top bit set comes out negative and is caught here
                    // too.
                    if (len < 0 || len > 1048576 || msg.Length + len > 1048576) return null;
                    byte[] mask = null;
                    if (masked) { mask = new byte[4]; Exact(mask, 4); }
                    // The cast cannot overflow because the check above keeps len at or under 1
                    // MiB.
                    var b = new byte[len]; Exact(b, (int)len);
                    if (masked) for (int i = 0; i < b.Length; i++) b[i] ^= mask[i % 4];
                    // A close is answered with an empty close frame before giving null.
                    if (op == 8) {
                        try { Write(8, new byte[0]); } catch (System.IO.IOException) { }   // the peer may have gone already
                        return null;
                    }
                    // A ping is answered with a pong carrying the same payload; any other data
                    // opcode is appended without being checked.
                    if (op == 9) Write(10, b);       // ping
                    else if (op == 10) { }           // pong
                    else { msg.Write(b, 0, b.Length); if (fin) break; }
                }
                return Encoding.UTF8.GetString(msg.ToArray());
            } catch (System.IO.EndOfStreamException) { return null; }
        }
        /// <summary>
        /// Closes the stream without sending a close frame.
        /// </summary>
        public void Close() { s.Close(); }
    }

    /// <summary>
    /// A System.IO.Stream over relayed messages. Each Feed() is one chunk the other end's Write()
    /// sent.
    /// </summary>
    public sealed class MessageStream : Stream {
        /// <summary>
        /// Feed and Read share the queue q as their monitor; cur and pos mark how far into the
        /// current chunk Read has got.
        /// </summary>
        readonly System.Collections.Generic.Queue<byte[]> q = new System.Collections.Generic.Queue<byte[]>();
        byte[] cur; int pos; bool closed;
        readonly Action<byte[]> sender;

        /// <summary>How big a piece of one Write goes out as</summary>
        public const int Chunk = 16 * 1024;

        /// <summary>How many bytes this side holds for before sending one message - 0 sends every piece in its own one</summary>
        public int BatchBytes;
        readonly object wl = new object();
        System.Threading.Timer flushTimer;

        public MessageStream(Action<byte[]> sender) { this.sender = sender; }

        public void Feed(byte[] b) {
            // More than 4096 unread chunks marks the stream closed instead of growing further, and
            // chunks fed after closing are dropped; PulseAll wakes a Read that is waiting.
            lock (q) { if (closed || q.Count > 4096) { closed = true; System.Threading.Monitor.PulseAll(q); return; } q.Enqueue(b); System.Threading.Monitor.PulseAll(q); }
        }

        /// <summary>
        /// Blocks until a chunk is there; one call never spans two chunks, and 0 comes only once
        /// the stream is closed and every queued chunk has been read.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) {
            lock (q) {
                while (cur == null || pos >= cur.Length) {
                    if (q.Count > 0) { cur = q.Dequeue(); pos = 0; }
                    else { if (closed) return 0; System.Threading.Monitor.Wait(q); }
                }
                int n = Math.Min(count, cur.Length - pos);
                Buffer.BlockCopy(cur, pos, buffer, offset, n); pos += n; return n;
            }
        }

        public override void Write(byte[] buffer, int offset, int count) {
            // Only the closed check holds the queue lock; sender runs outside it so a slow send
            // cannot stall Feed or Read.
            lock (q) { if (closed) throw new System.IO.IOException("closed"); }
            // Unbatched writes go out in pieces of Chunk bytes; 40000 bytes becomes messages of
            // 16384, 16384 and 7232.
            if (BatchBytes <= 0) {
                for (int o = 0; o < count; o += Chunk) {
                    int n = Math.Min(Chunk, count - o);
                    byte[] part = new byte[n]; Buffer.BlockCopy(buffer, offset + o, part, 0, n);
                    sender(part);
                }
                return;
            }
            // Batched writes gather in pending and go out once BatchBytes is reached; otherwise a
            // one-shot timer, restarted by each write, sends what is left 4 ms after the last one.
            lock (wl) {
                pending.Write(buffer, offset, count);
                if (pending.Length >= BatchBytes) { SendPending(); return; }
                if (flushTimer == null) {
                    flushTimer = new System.Threading.Timer(delegate(object _) {
                        // Send errors in the timer are dropped because no caller is there to
                        // receive them.
                        try { lock (wl) SendPending(); }
                        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
                    }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                }
                flushTimer.Change(4, System.Threading.Timeout.Infinite);
            }
        }

        readonly System.IO.MemoryStream pending = new System.IO.MemoryStream();

        /// <summary>
        /// Callers hold wl; the gathered bytes are cut into BatchBytes pieces, so BatchBytes 163840
        /// with 400000 pending sends 163840, 163840 and 72320.
        /// </summary>
        void SendPending() {
            if (pending.Length == 0) return;
            byte[] all = pending.ToArray(); pending.SetLength(0);
            for (int i = 0; i < all.Length; i += BatchBytes) {
                int n = Math.Min(BatchBytes, all.Length - i);
                byte[] part = new byte[n]; Buffer.BlockCopy(all, i, part, 0, n);
                sender(part);
            }
        }

        /// <summary>Unblocks a Read that is still waiting, and sends what a batch still holds</summary>
        protected override void Dispose(bool d) {
            // Closing first wakes readers and turns away new writes; the timer is then stopped and
            // anything still batched is sent, its errors ignored.
            lock (q) { closed = true; System.Threading.Monitor.PulseAll(q); } if (flushTimer != null) flushTimer.Dispose();
            try { lock (wl) SendPending(); } catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
            base.Dispose(d);
        }

        /// <summary>
        /// Only a batching stream has anything held back to send.
        /// </summary>
        public override void Flush() { if (BatchBytes > 0) lock (wl) SendPending(); }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long o, System.IO.SeekOrigin r) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// A loopback WebSocket for the viewer on this machine, joined to one signed-in tunnel: what the
    /// viewer says goes to the host as "sig", and the host's "sig" goes back to the viewer.
    /// </summary>
    public sealed class ClientProxy : IDisposable {
        readonly Tunnel t;
        readonly TcpListener l;
        volatile bool stop;
        WsPeer viewer;
        public Func<string, string> TestTamper;
        public string Uri { get; private set; }
        /// <summary>
        /// Thirty-two random bytes in hex form the URL path, so only a viewer that knows Uri gets
        /// past the handshake.
        /// </summary>
        readonly string token = Sec.Hex(Sec.Random(32));
        public Action<string> Ended = delegate(string why) { };
        public Action<Dictionary<string, object>> Rights = delegate(Dictionary<string, object> f) { };

        public ClientProxy(Tunnel tunnel) {
            t = tunnel;
            // Port 0 lets the system choose a free loopback port, which Uri then carries.
            l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Uri = "ws://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/" + token;
        }

        /// <summary>
        /// Set Ended and Rights before this, since FromHost may call them as soon as it runs.
        /// </summary>
        public void Start() {
            new Thread(AcceptLoop) { IsBackground = true, Name = "proxy-accept" }.Start();
            new Thread(FromHost) { IsBackground = true, Name = "proxy-host" }.Start();
        }

        /// <summary>
        /// stop is set first so the FromHost that ends when the tunnel stream closes does not call
        /// Ended.
        /// </summary>
        public void Dispose() {
            stop = true;
            try { l.Stop(); } catch (SocketException) { }
            try { if (viewer != null) viewer.Close(); } catch (IOException) { }
            try { t.S.Close(); } catch (IOException) { }
        }

        /// <summary>
        /// Each accepted connection gets its own thread; an error from the listener, as after
        /// Dispose, ends the loop.
        /// </summary>
        void AcceptLoop() {
            while (!stop) {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { break; }
                new Thread(() => {
                    try {
                        c.NoDelay = true;
                        // The path must equal the token once its leading slash is removed;
                        // otherwise Accept answers 403 and the connection is closed.
                        var peer = WsPeer.Accept(c.GetStream(), p => Sec.SameHex(p.TrimStart('/'), token));
                        if (peer == null) return;
                        // The newest viewer becomes the target for host messages, while an older
                        // connection keeps forwarding what it sends until it closes.
                        viewer = peer;
                        peer.Send(Sec.Json.Serialize(new Dictionary<string, object> { { "type", "welcome" }, { "peerId", "viewer" } }));
                        string text;
                        while ((text = peer.Receive()) != null) {
                            Dictionary<string, object> m;
                            try { m = Sec.Json.DeserializeObject(text) as Dictionary<string, object>; }
                            catch (ArgumentException) { continue; }
                            // Text that is not a JSON object is skipped; writes go under the
                            // tunnel's lock W, so several viewer threads cannot interleave frames.
                            if (m != null) Frame.Write(t.S, t.W, Frame.Msg("sig", "m", m));
                        }
                    } catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException || e is SocketException) {
                    } finally {
                        try { c.Close(); } catch (SocketException) { }
                    }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Reads host frames until "ended" or a stream error; "rights" frames go to Rights with
        /// errors dropped, other non-"sig" frames are ignored, and a "sig" waits up to 100 times 50
        /// ms for a viewer.
        /// </summary>
        void FromHost() {
            string why = "connection-lost";
            try {
                while (!stop) {
                    var f = Frame.Read(t.S);
                    string type = Frame.Str(f, "t");
                    if (type == "ended") { why = Frame.Str(f, "why"); break; }
                    if (type == "rights") {
                        try { Rights(f); } catch (Exception) { }
                        continue;
                    }
                    if (type != "sig") continue;
                    // The message object is serialized again, so the viewer gets JSON text rather
                    // than the frame.
                    string text = Sec.Json.Serialize(f["m"]);
                    if (TestTamper != null) text = TestTamper(text);
                    // the viewer may not have connected yet
                    for (int i = 0; i < 100 && viewer == null && !stop; i++) Thread.Sleep(50);
                    // A viewer that has gone (a reload) loses the message, not the session.
                    if (viewer != null) { try { viewer.Send(text); } catch (Exception e) when (e is IOException || e is ObjectDisposedException) { } }
                }
            } catch (Exception e) when (e is IOException || e is Refused || e is ObjectDisposedException || e is InvalidOperationException) {
            }
            // Ended reports "connection-lost" unless the host gave a reason, and is skipped when
            // Dispose caused the stop.
            if (!stop) Ended(why);
        }
    }
}
