// Stand-in for the internet relay server, which cannot be had here. A TLS WebSocket server on
// localhost:443 whose certificate, for "localhost", it makes once and writes out (to the file
// SSL_CERT_FILE names, so that clients trust it; its key beside it); rooms by the path
// /ws/<64 hex>. It speaks what the project's clients speak: setPeerStatus, list, startSession
// (sessionStarted to the asker, startSession to the producer), peer and endSession passed to the
// session's other side, ping -> pong; a peer that leaves ends its sessions; with --require VERSION
// a client whose v= tag differs gets {"type":"update"} first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using PcStreamSecure;

namespace PcStreamRelayServer
{
    /// <summary>
    /// Accepts loopback TCP connections on a background thread and serves each client on its own
    /// background thread: a TLS handshake, a WebSocket upgrade that is accepted only for a room
    /// path, then a receive loop that answers ping and passes each JSON object to OnMessage. The
    /// peer list and the session table are shared under one lock. Sends happen outside that lock
    /// and drop I/O errors. Leave runs in Serve's finally block; it removes the peer and sends
    /// endSession to the other side of each of its sessions. Dispose stops the listener and closes
    /// every listed peer.
    /// </summary>
    public sealed class RelayServer : IDisposable
    {
        sealed class Peer { public string Id, Room; public WsPeer Ws; public bool Producer; public object Meta; }
        sealed class Session { public Peer A, B; }

        readonly X509Certificate2 cert;
        readonly TcpListener listener;
        readonly string require;
        readonly object gate = new object();
        readonly List<Peer> peers = new List<Peer>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        public RelayServer(int port, string require, string certFile)
        {
            this.require = require;
            cert = Certificate(certFile);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = listener.AcceptTcpClient(); } catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { return; }
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true, Name = "relay-accept" }.Start();
        }

        public static string DefaultCertFile
        {
            get { return Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? Path.Combine(AppContext.BaseDirectory, "localhost.pem"); }
        }

        // Made once: the PEM that clients trust, and beside it the key for this server.
        static X509Certificate2 Certificate(string pem)
        {
            string pfx = pem + ".pfx";
            if (!File.Exists(pem) || !File.Exists(pfx))
            {
                using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                {
                    var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
                    var san = new SubjectAlternativeNameBuilder();
                    san.AddDnsName("localhost");
                    req.CertificateExtensions.Add(san.Build());
                    using (var c = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pem)));
                        File.WriteAllBytes(pfx, c.Export(X509ContentType.Pkcs12, ""));
                        File.WriteAllText(pem, c.ExportCertificatePem() + "\n");
                    }
                }
            }
            return X509CertificateLoader.LoadPkcs12FromFile(pfx, "");
        }

        void Serve(TcpClient c)
        {
            Peer me = null;
            try
            {
                using (c)
                using (var ssl = new SslStream(c.GetStream(), false))
                {
                    ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12 | SslProtocols.Tls13, false);
                    string path = null;
                    var ws = WsPeer.Accept(ssl, p => { path = p; return Regex.IsMatch(p, "^/ws/[0-9a-f]{64}([?].*)?$"); });
                    if (ws == null) return;
                    me = new Peer { Id = Sec.Hex(Sec.Random(8)), Room = path.Substring(4, 64), Ws = ws };
                    var tag = Regex.Match(path, "[?&]v=([^&]*)");
                    if (require != null && (!tag.Success || Uri.UnescapeDataString(tag.Groups[1].Value) != require))
                        ws.Send(Sec.Json.Serialize(new Dictionary<string, object> { { "type", "update" }, { "version", require } }));
                    lock (gate) peers.Add(me);
                    string text;
                    while ((text = ws.Receive()) != null)
                    {
                        if (text == "ping") { ws.Send("pong"); continue; }
                        Dictionary<string, object> m;
                        try { m = Sec.Json.DeserializeObject(text) as Dictionary<string, object>; }
                        catch (ArgumentException) { continue; }
                        if (m != null) OnMessage(me, m, text);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is AuthenticationException || e is ObjectDisposedException || e is SocketException) { }
            finally { if (me != null) Leave(me); }
        }

        void OnMessage(Peer me, Dictionary<string, object> m, string text)
        {
            string type = Frame.Str(m, "type"), sid = Frame.Str(m, "sessionId");
            switch (type)
            {
                case "setPeerStatus":
                    var roles = m.ContainsKey("roles") ? m["roles"] as object[] : null;
                    lock (gate) { me.Producer = roles != null && roles.Contains("producer"); me.Meta = m.ContainsKey("meta") ? m["meta"] : null; }
                    break;
                case "list":
                    object[] list;
                    lock (gate) list = peers.Where(p => p.Room == me.Room && p.Producer)
                        .Select(p => (object)new Dictionary<string, object> { { "id", p.Id }, { "meta", p.Meta } }).ToArray();
                    Send(me, new Dictionary<string, object> { { "type", "list" }, { "producers", list } });
                    break;
                case "startSession":
                    Peer producer;
                    lock (gate) producer = peers.FirstOrDefault(p => p.Room == me.Room && p.Producer && p.Id == Frame.Str(m, "peerId"));
                    if (producer == null) { Send(me, new Dictionary<string, object> { { "type", "error" }, { "details", "no such producer" } }); break; }
                    string id = Sec.Hex(Sec.Random(16));
                    lock (gate) sessions[id] = new Session { A = me, B = producer };
                    Send(me, new Dictionary<string, object> { { "type", "sessionStarted" }, { "peerId", producer.Id }, { "sessionId", id } });
                    Send(producer, new Dictionary<string, object> { { "type", "startSession" }, { "peerId", me.Id }, { "sessionId", id } });
                    break;
                case "peer":
                case "endSession":
                    Session s;
                    lock (gate)
                    {
                        if (!sessions.TryGetValue(sid, out s) || (s.A != me && s.B != me)) break;
                        if (type == "endSession") sessions.Remove(sid);
                    }
                    Send(s.A == me ? s.B : s.A, text);
                    break;
            }
        }

        void Leave(Peer me)
        {
            List<KeyValuePair<string, Session>> ended;
            lock (gate)
            {
                peers.Remove(me);
                ended = sessions.Where(x => x.Value.A == me || x.Value.B == me).ToList();
                foreach (var x in ended) sessions.Remove(x.Key);
            }
            foreach (var x in ended)
                Send(x.Value.A == me ? x.Value.B : x.Value.A, new Dictionary<string, object> { { "type", "endSession" }, { "sessionId", x.Key } });
        }

        static void Send(Peer p, object m) { Send(p, Sec.Json.Serialize(m)); }

        static void Send(Peer p, string text)
        {
            try { p.Ws.Send(text); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (gate) foreach (var p in peers) try { p.Ws.Close(); } catch (IOException) { }
        }

        static int Main(string[] args)
        {
            string require = null; int port = 443;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--require") require = args[i + 1];
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
            }
            using (new RelayServer(port, require, DefaultCertFile))
            {
                Console.WriteLine("RELAY wss://localhost" + (port == 443 ? "" : ":" + port) + "/ws/<room>, certificate " + DefaultCertFile);
                Console.Out.Flush();
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
