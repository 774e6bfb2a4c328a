/*
 * Opens a TLS 1.3 session from this device to its paired PC. It tries a direct TCP connection to
 * the configured LAN address first, then each relay host. BcTls loads the device identity once per
 * file and presents it as the client certificate. It rejects any server whose certificate ID
 * differs from the pin and records that rejection in a per-thread flag. ThroughRelay opens a
 * WebSocket, lists the producers and runs the handshake with each one in turn, carried as base64
 * peer frames that a background reader routes. Open reports a wrong PC as Refused("bad-server")
 * and any other failure as IOException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace PcStreamSecure {
    /// <summary>
    /// TLS 1.3 client that presents the device identity and accepts only the
    /// paired PC's certificate.
    /// </summary>
    public static class BcTls {
        /// <summary>
        /// The private key and the DER certificate, both taken from the first key entry in the
        /// PKCS#12 store.
        /// </summary>
        private sealed class Key { public AsymmetricKeyParameter Private; public byte[] CertDer; }
        private static readonly object keyLock = new object();
        /// <summary>
        /// Only one identity is cached: a request for a different file path reloads it and replaces
        /// the cache.
        /// </summary>
        private static Key cached;
        private static string cachedFile;

        /// <summary>The identity, or an IO failure that says WHY — not a crypto
        /// stack trace.</summary>
        private static Key Load(string identityFile) {
            // Loading and cache checks run under the lock, so concurrent dials decrypt and parse
            // the file at most once per path.
            lock (keyLock) {
                if (cached != null && cachedFile == identityFile) return cached;
                // The file holds a PKCS#12 blob protected with DPAPI for the current Windows user,
                // so another account cannot unprotect it.
                var raw = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(identityFile), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // Try an empty password, then none; keep the last failure to
                // name it.
                Pkcs12Store store = null;
                Exception last = null;
                // A fresh store is built for each attempt, and the loop stops at the first Load
                // that does not throw.
                foreach (var attempt in new char[][] { new char[0], null }) {
                    try {
                        store = new Pkcs12StoreBuilder().Build();
                        store.Load(new MemoryStream(raw), attempt);
                        break;
                    } catch (Exception e) when (e is IOException || e is ArgumentException || e is InvalidOperationException) {
                        store = null; last = e;
                    }
                }
                // Only the exception's type name goes into the message, not its text.
                if (store == null) throw new IOException("the device identity could not be read: " + (last != null ? last.GetType().Name : "?"));
                // Aliases that hold only a certificate are skipped; the first key entry supplies
                // both the key and its certificate.
                foreach (string alias in store.Aliases) {
                    if (!store.IsKeyEntry(alias)) continue;
                    var k = new Key {
                        Private = store.GetKey(alias).Key,
                        CertDer = store.GetCertificate(alias).Certificate.GetEncoded()
                    };
                    Array.Clear(raw, 0, raw.Length);
                    cached = k; cachedFile = identityFile;
                    return k;
                }
                // Reached when the store loaded but holds no key entry.
                throw new IOException("the device identity has no key");
            }
        }

        /// <summary>The device ID, derived from the identity's certificate.</summary>
        public static string DeviceId(string identityFile) { return Sec.CertId(Load(identityFile).CertDer); }

        /// <summary>Thread-static and reset by every Secure, so a stale failure
        /// never convicts a later attempt.</summary>
        [ThreadStatic]
        private static bool pinMismatch;
        /// <summary>True when the last Secure on this thread failed because the
        /// server's certificate did not match the pin.</summary>
        public static bool IsPinMismatch(Exception e) { return pinMismatch; }

        /// <summary>
        /// TLS 1.3 over the given stream, pinned to the PC's certificate ID,
        /// with the device identity as client certificate.
        /// </summary>
        public static Stream Secure(Stream net, string identityFile, string pinHostId, string serverName = "pcstream") {
            // Cleared before Load, so an identity failure can never be reported as a pin mismatch.
            pinMismatch = false;
            var k = Load(identityFile);
            // On a stream, TlsClientProtocol works in blocking mode: Connect runs the whole
            // handshake before it returns, and Stream then carries application data.
            var proto = new TlsClientProtocol(net);
            proto.Connect(new Client(new BcTlsCrypto(new SecureRandom()), k, pinHostId, serverName));
            return proto.Stream;
        }

        private sealed class Client : DefaultTlsClient {
            private readonly Key key;
            private readonly string pin;
            private readonly string serverName;
            public Client(TlsCrypto crypto, Key key, string pin, string serverName) : base(crypto) {
                this.key = key; this.pin = pin; this.serverName = serverName;
            }
            /// <summary>
            /// Only TLS 1.3 is offered, so a server without it fails the handshake.
            /// </summary>
            protected override ProtocolVersion[] GetSupportedVersions() { return ProtocolVersion.TLSv13.Only(); }
            protected override IList<ServerName> GetSniServerNames() {
                // SNI type 0 is host_name; the name is "pcstream" by default, and FileLink passes
                // "pcstream-transfer".
                return new List<ServerName>(new[] { new ServerName(0, Encoding.ASCII.GetBytes(serverName)) });
            }
            public override TlsAuthentication GetAuthentication() { return new Auth(this); }

            private sealed class Auth : TlsAuthentication {
                private readonly Client c;
                public Auth(Client c) { this.c = c; }
                public void NotifyServerCertificate(TlsServerCertificate server) {
                    var chain = server == null ? null : server.Certificate;
                    // A missing or empty chain is refused without setting pinMismatch, so it
                    // counts as an ordinary failure.
                    if (chain == null || chain.IsEmpty) throw new TlsFatalAlert(AlertDescription.bad_certificate);
                    // The server's certificate must match the pinned ID.
                    if (!Sec.SameHex(Sec.CertId(chain.GetCertificateAt(0).GetEncoded()), c.pin)) {
                        // The flag is set before the alert so the caller can tell a wrong PC apart
                        // from a network or protocol failure.
                        pinMismatch = true;
                        throw new TlsFatalAlert(AlertDescription.bad_certificate);
                    }
                }
                public TlsCredentials GetClientCredentials(CertificateRequest request) {
                    var crypto = (BcTlsCrypto)c.Crypto;
                    // TLS 1.3 requires the request context to be echoed back; the chain holds only
                    // the device certificate, with no extensions.
                    var chain = new Certificate(request.GetCertificateRequestContext(),
                        new[] { new CertificateEntry(crypto.CreateCertificate(c.key.CertDer), null) });
                    // The signature is fixed to ECDSA with SHA-256, so the identity key must be an
                    // EC key.
                    return new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(c.Context), crypto, c.key.Private, chain,
                        SignatureAndHashAlgorithm.GetInstance(HashAlgorithm.sha256, SignatureAlgorithm.ecdsa));
                }
            }
            /// <summary>
            /// Exposes the protected m_context so Auth can build the TlsCryptoParameters for the
            /// signer.
            /// </summary>
            internal TlsContext Context { get { return m_context; } }
        }

    }

    /// <summary>How this device reaches its PC: directly on the LAN first,
    /// then through the relay.</summary>
    public static class DeviceDial {
        /// <summary>A plain TCP connection to "host:port", bounded by the timeout.</summary>
        public static Stream Direct(string lan, int timeoutMs = 1500) {
            // Expects exactly "host:port"; a non-numeric port makes int.Parse throw before any
            // connection is made.
            var parts = lan.Split(':');
            var ip = parts[0]; var port = int.Parse(parts[1]);
            var tc = new TcpClient();
            // BeginConnect plus WaitOne bounds the connect time; after a timeout the client is
            // closed and "no answer" is thrown.
            var r = tc.BeginConnect(ip, port, null, null);
            if (!r.AsyncWaitHandle.WaitOne(timeoutMs)) { tc.Close(); throw new IOException("no answer"); }
            // EndConnect rethrows the connect error, for example a refusal.
            tc.EndConnect(r); tc.NoDelay = true;
            return tc.GetStream();
        }

        /// <summary>The secured stream plus what tears down the transport
        /// underneath it.</summary>
        public sealed class SslHolder {
            public Stream Stream;
            public Action Close = delegate { };
            /// <summary>
            /// The transport teardown runs before the stream is closed, and a failure in either
            /// step is swallowed.
            /// </summary>
            public void Shut() {
                try { Close(); } catch { }
                try { if (Stream != null) Stream.Close(); } catch { }
            }
        }

        public static SslHolder ThroughRelay(string uri, string pin) {
            var ws = new ClientWebSocket();
            // The connect is given 10 seconds, and a socket that is not Open afterwards counts as
            // no answer.
            if (!ws.ConnectAsync(new Uri(AppVersion.Tag(uri)), CancellationToken.None).Wait(10000) || ws.State != WebSocketState.Open) throw new IOException("the server did not answer");
            // ClientWebSocket allows only one send at a time, and both the dialing thread and the
            // session's writes call S, so the semaphore serializes them.
            var send = new SemaphoreSlim(1, 1);
            Action<Dictionary<string, object>> S = delegate(Dictionary<string, object> m) {
                var b = Encoding.UTF8.GetBytes(Sec.Json.Serialize(m));
                send.Wait();
                try { ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait(15000); }
                catch (AggregateException e) { throw new IOException(e.Message); }
                finally { send.Release(); }
            };
            // One reader for everything — the protocol answers list and
            // startSession on the same socket the TLS peer messages arrive on.
            var inbox = new BlockingCollection<Dictionary<string, object>>();
            // The current session's transport; peer frames go only to it.
            MessageStream cur = null; string curSid = null;
            // Shared with the reader thread and the Close delegate; clearing it ends the read loop
            // after the current message.
            bool keep = true;
            new System.Threading.Thread(delegate() {
                // Fragments are joined into one message of at most 512 KiB, read through a 256 KiB
                // buffer.
                var buf = new byte[262144];
                try {
                    while (keep && ws.State == WebSocketState.Open) {
                        var msg = new MemoryStream();
                        WebSocketReceiveResult r;
                        do {
                            r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                            // A close frame or an oversized message ends the reader through the
                            // catch below.
                            if (r.MessageType == WebSocketMessageType.Close) throw new IOException("closed");
                            msg.Write(buf, 0, r.Count); if (msg.Length > 512 * 1024) throw new IOException("too large");
                        } while (!r.EndOfMessage);
                        var f = Sec.Json.DeserializeObject(Encoding.UTF8.GetString(msg.ToArray())) as Dictionary<string, object>;
                        if (f == null) { continue; }
                        var t = Frame.Str(f, "type");
                        // Snapshots cur so that a concurrent swap by the dialing thread cannot
                        // change it between the check and the Feed.
                        var c = cur;
                        // Peer and endSession frames with a different session ID are not dropped;
                        // they fall through to the inbox.
                        if (t == "peer" && c != null && Frame.Str(f, "sessionId") == curSid) {
                            // A malformed frame ends the session, not the reader.
                            try { c.Feed(Convert.FromBase64String(Frame.Str(f, "x"))); } catch (FormatException) { c.Dispose(); }
                        }
                        else if (t == "endSession" && c != null && Frame.Str(f, "sessionId") == curSid) { c.Dispose(); }
                        else inbox.Add(f);
                    }
                } catch { }
                // Disposing the live session unblocks a handshake or read waiting on it, and
                // CompleteAdding makes later TryTake calls return at once.
                var d = cur; if (d != null) d.Dispose();
                try { inbox.CompleteAdding(); } catch (ObjectDisposedException) { }
            }) { IsBackground = true, Name = "dial-relay" }.Start();
            // Returns null on timeout or when the inbox has been completed or disposed, so callers
            // simply keep polling until their deadline.
            Func<int, Dictionary<string, object>> next = delegate(int ms) {
                try { Dictionary<string, object> f; return inbox.TryTake(out f, ms) ? f : null; }
                catch (Exception) { return null; }
            };
            // Registers as a listener, then asks for the producer list.
            S(new Dictionary<string, object>{ { "type", "setPeerStatus" }, { "roles", new[]{ "listener" } }, { "meta", null } });
            S(new Dictionary<string, object>{ { "type", "list" } });
            var ids = new List<string>();
            // Subtracting before comparing to zero keeps the 8-second deadline correct when
            // TickCount wraps.
            var until = Environment.TickCount + 8000;
            while (Environment.TickCount - until < 0) { var f = next(500);
                // An update notice stops the dial at once.
                if (AppVersion.IsUpdate(f)) { AppVersion.Need(f); keep = false; try { ws.Abort(); } catch (ObjectDisposedException) { } throw new Refused("update"); }
                // The first list frame ends the wait, and every producer's id is collected from
                // its "producers" array.
                if (f != null && Frame.Str(f, "type") == "list") { foreach (object o in (object[])f["producers"]) ids.Add(Frame.Str((Dictionary<string, object>)o, "id")); break; } }
            // Try each producer and let the certificate sort out which one is
            // yours.
            Exception last = null;
            // Each producer gets its own session; a producer that is not this device's PC fails
            // the pinned handshake.
            foreach (var id in ids) {
                S(new Dictionary<string, object>{ { "type", "startSession" }, { "peerId", id } });
                string sid = null;
                until = Environment.TickCount + 8000;
                // If no sessionStarted arrives within 8 seconds, this producer is skipped.
                while (sid == null && Environment.TickCount - until < 0) { var f = next(500); if (f != null && Frame.Str(f, "type") == "sessionStarted") sid = Frame.Str(f, "sessionId"); }
                if (sid == null) continue;
                // The ID is set before cur, so by the time the reader sees the new session its sid
                // already matches.
                curSid = sid;
                // Each write from the TLS layer becomes one peer frame, with the bytes
                // base64-encoded in "x".
                cur = new MessageStream(delegate(byte[] b) { S(new Dictionary<string, object>{ { "type", "peer" }, { "sessionId", sid }, { "x", Convert.ToBase64String(b) } }); });
                var st = cur;
                // Ends a handshake that has not completed within 15 seconds.
                var cap = new System.Threading.Timer(delegate(Object _) { st.Dispose(); }, null, 15000, Timeout.Infinite);
                try {
                    var ssl = BcTls.Secure(st, DeviceConfig.IdentityFile, pin);
                    cap.Dispose();
                    // The holder's Close stops the reader and aborts the socket; the reader then
                    // disposes the session.
                    return new SslHolder { Stream = ssl, Close = delegate() { keep = false; try { ws.Abort(); } catch (ObjectDisposedException) { } } };
                } catch (Exception e) { cap.Dispose();
                    // Only pin mismatches are kept in last; the session is ended and cur cleared
                    // before the next producer is tried.
                    if (BcTls.IsPinMismatch(e)) last = e; S(new Dictionary<string, object>{ { "type", "endSession" }, { "sessionId", sid } }); cur = null; }
            }
            keep = false; try { ws.Abort(); } catch (ObjectDisposedException) { }
            // One wrong certificate outranks producers that could not be reached.
            if (last != null) throw new Refused("bad-server");
            throw new IOException(ids.Count == 0 ? "Your PC is not online" : "No device in this room has your PC's identity");
        }

        /// <summary>Direct on the LAN first, verified by the certificate; then
        /// each relay host in turn.</summary>
        public static SslHolder Open(DeviceConfig cfg, out bool lan) {
            // lan stays false unless the direct path succeeds.
            lan = false;
            Exception lastErr = null; bool wrongPcSeen = false;
            // An empty LAN address skips the direct attempt entirely.
            if (cfg.lan.Length > 0) {
                Stream raw = null;
                try {
                    raw = Direct(cfg.lan);
                    var h = new SslHolder { Stream = BcTls.Secure(raw, DeviceConfig.IdentityFile, cfg.hostId) };
                    // Closing the raw TCP stream tears down the transport under the TLS stream.
                    h.Close = delegate() { raw.Close(); };
                    lan = true; return h;
                } catch (Exception e) {
                    // A failed direct attempt is recorded and then falls through to the relays.
                    lastErr = e; if (BcTls.IsPinMismatch(e)) wrongPcSeen = true;
                    try { if (raw != null) raw.Close(); } catch { }
                }
            }
            foreach (var host in cfg.hosts) {
                // Relays are only tried when a room is configured.
                if (cfg.room.Length > 0) {
                    try { return ThroughRelay("wss://" + host + "/ws/" + cfg.room, cfg.hostId); }
                    catch (Refused x) when (x.Why == "update") { throw; }
                    catch (Refused) { wrongPcSeen = true; }
                    catch (Exception e) { lastErr = e; }
                }
            }
            // A wrong-PC sighting on any path outranks every other error.
            if (wrongPcSeen) throw new Refused("bad-server");
            throw new IOException("Cannot reach your PC." + (lastErr != null ? " " + lastErr.GetType().Name + ": " + lastErr.Message : ""));
        }
    }
}
