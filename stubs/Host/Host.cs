// Stand-in for the PC's host program, which this repository does not hold and which is not
// rebuilt. It does that program's part and no more: it makes the first commit's own classes
// (Identity, Store, Gate, Relay, TransferEngine) and joins them as the host program would; a
// streaming engine stand-in answers each session with an SDP offer; and the owner's window
// becomes typed orders, one a line, each answered on a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PcStreamSecure;
using PcStreamTransfer;

namespace PcStreamHost
{
    public sealed class Host : IDisposable
    {
        public readonly string StateDir;
        public readonly Identity Id;
        public readonly Store Store;
        public readonly Gate Gate;
        public readonly TransferEngine Files;
        public readonly Relay Relay;
        public readonly int LanPort;
        public volatile bool AllowPulls;
        readonly Action<string> print;
        readonly List<IDisposable> closers = new List<IDisposable>();
        volatile bool stop;

        public Host(string stateDir, int port, string remoteFile, Action<string> print)
        {
            this.print = print;
            StateDir = Path.GetFullPath(stateDir);
            Directory.CreateDirectory(StateDir);
            Id = Identity.LoadOrCreate(Path.Combine(StateDir, "identity.dat"));
            Store = new Store(Path.Combine(StateDir, "store"));
            Gate = new Gate(Id, Store, StateDir);
            if (remoteFile != null) Gate.RoomInfo = RemoteRoom.Load(remoteFile);
            Gate.ApplyPermissions = p => print("ENGINE " + p.Line());
            Gate.KillEngine = why => print("ENGINE killed " + why);
            Gate.StartEngineSide();
            LanPort = Gate.ListenDirect(IPAddress.Loopback, port);

            Files = new TransferEngine(Path.Combine(StateDir, "files"), Gate.PcName);
            Files.PeerPolicy = Gate.FindDevice;
            Files.Record = Gate.Audit.Add;
            Files.ApprovePull = (device, what) => { print("PULL " + device + ": " + what + (AllowPulls ? " (allowed)" : " (refused)")); return AllowPulls; };
            Files.IncomingOffer += t => print("OFFER " + t.Id + " " + t.M.name);

            var tcp = new TcpListener(IPAddress.Loopback, FileLink.Port);
            tcp.Start();
            closers.Add(tcp.Server);
            new Thread(() => { while (!stop) { try { var c = tcp.AcceptTcpClient(); new Thread(() => { using (c) FileSide(c.GetStream()); }) { IsBackground = true }.Start(); } catch (SocketException) { return; } catch (ObjectDisposedException) { return; } } }) { IsBackground = true, Name = "host-files" }.Start();
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, FileLink.Port));
            closers.Add(udp);
            new Thread(() => Discovery(udp)) { IsBackground = true, Name = "host-find" }.Start();
            new Thread(EngineStandIn) { IsBackground = true, Name = "host-engine" }.Start();

            if (Gate.RoomInfo != null)
            {
                Relay = new Relay(Gate, Gate.RoomInfo.Uris.ToArray()) { Files = FileSide };
                Relay.Start();
            }
        }

        /// <summary>The file side: TLS with the PC's certificate, a paired device only, then the engine.</summary>
        public void FileSide(Stream raw)
        {
            try
            {
                using (var ssl = new SslStream(raw, false, (s, c, ch, e) => c != null))
                {
                    ssl.AuthenticateAsServer(Id.Cert, true, SslProtocols.Tls13, false);
                    string device = Sec.CertId(ssl.RemoteCertificate.GetRawCertData());
                    if (Gate.FindDevice(device) == null) { Gate.Audit.Add("files-refused", device, "not paired"); return; }
                    Files.RunConnection(ssl, device, null);
                }
            }
            catch (Exception e) when (e is IOException || e is AuthenticationException || e is ObjectDisposedException) { }
        }

        // The answer FileLink.Find checks: HMAC, keyed by the room, over the label and the nonce.
        void Discovery(UdpClient udp)
        {
            byte[] label = Encoding.ASCII.GetBytes("pcstream-transfer-find-v2|");
            byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes("pcstream-transfer-find-v2|" + (Gate.RoomInfo == null ? "" : Gate.RoomInfo.Room)));
            while (!stop)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] p = udp.Receive(ref from);
                    if (p.Length != 38 || Encoding.ASCII.GetString(p, 0, 6) != "PCSTF2") continue;
                    byte[] proof = HMACSHA256.HashData(key, label.Concat(p.Skip(6)).ToArray());
                    udp.Send(proof, proof.Length, from);
                }
                catch (SocketException) { } catch (ObjectDisposedException) { return; }
            }
        }

        // The streaming engine stand-in: a producer that answers each session with an SDP offer.
        void EngineStandIn()
        {
            var u = new Uri(Gate.EngineUri);
            while (!stop)
            {
                try
                {
                    using (var c = new TcpClient())
                    {
                        c.Connect(IPAddress.Loopback, u.Port);
                        var ws = WsPeer.Connect(c.GetStream(), u.AbsolutePath);
                        if (ws == null) throw new IOException("refused");
                        ws.Send(Sec.Json.Serialize(new Dictionary<string, object> { { "type", "setPeerStatus" }, { "roles", new[] { "producer" } }, { "meta", new Dictionary<string, object> { { "name", "engine stand-in" } } } }));
                        string text;
                        while ((text = ws.Receive()) != null)
                        {
                            var m = Sec.Json.DeserializeObject(text) as Dictionary<string, object>;
                            string t = Frame.Str(m, "type");
                            if (t == "startSession")
                                ws.Send(Sec.Json.Serialize(new Dictionary<string, object> { { "type", "peer" }, { "sessionId", Frame.Str(m, "sessionId") },
                                    { "sdp", new Dictionary<string, object> { { "type", "offer" }, { "sdp", "v=0 stand-in offer" } } } }));
                            if (t == "startSession" || t == "peer" || t == "endSession") print("ENGINE got " + text);
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ArgumentException) { }
                Thread.Sleep(1000);
            }
        }

        // Every owner change is staged by the user and committed by the elevated side.
        string Commit(ApplyPayload p)
        {
            string file = SecurityApply.Write(StateDir, p);
            int rc = SecurityApply.Run(file, StateDir, Store, false);
            return rc == 0 ? "ok" : "error " + rc;
        }

        StoreData Current() { return Store.Load() ?? new StoreData(); }

        /// <summary>One typed order of the owner's window, and its answer.</summary>
        public string Order(string line)
        {
            string[] a = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            string arg = a.Length > 1 ? a[1] : "";
            switch (a[0])
            {
                case "password":
                    return Commit(new ApplyPayload { store = Current(), verifier = Password.MakeVerifier(line.Trim().Substring(9)) });
                case "code":
                    Gate.SetPairCode(Sec.Hex(Sec.Sha256(Encoding.UTF8.GetBytes(arg))), DateTime.UtcNow.AddMinutes(10));
                    return "LINK " + Link(arg);
                case "pending":
                    return string.Join("\n", Gate.PendingDevices().Select(j => Sec.Json.DeserializeObject(j) as Dictionary<string, object>)
                        .Select(d => "PENDING " + Frame.Str(d, "id") + " " + Frame.Str(d, "name")).DefaultIfEmpty("PENDING none"));
                case "approve":
                {
                    var d = Current();
                    var dv = d.devices.FirstOrDefault(x => x.id == arg);
                    if (dv == null)
                    {
                        string pending = Path.Combine(StateDir, "pending", arg + ".json");
                        if (arg.Length != 64 || !File.Exists(pending)) return "error no such device";
                        dv = new Device { id = arg, name = Frame.Str(Sec.Json.DeserializeObject(File.ReadAllText(pending)) as Dictionary<string, object>, "name") };
                        d.devices.Add(dv);
                    }
                    string r = a.Length > 2 ? a[2] : "mk";
                    dv.mouse = r.Contains('m'); dv.keyboard = r.Contains('k'); dv.gamepad = r.Contains('g');
                    dv.send = r.Contains('s'); dv.download = r.Contains('d'); dv.browse = r.Contains('b');
                    dv.standingTransfer = r.Contains('t');
                    return Commit(new ApplyPayload { store = d });
                }
                case "refuse":
                    File.Delete(Path.Combine(StateDir, "pending", Path.GetFileName(arg) + ".json"));
                    return "ok";
                case "apply":
                {
                    ApplyPayload p;
                    try { p = Sec.Json.Deserialize<ApplyPayload>(File.ReadAllText(line.Trim().Substring(6))); }
                    catch (Exception e) when (e is IOException || e is ArgumentException) { return "error " + e.Message; }
                    if (p == null || p.store == null) return "error no store";
                    var lines = SecurityApply.Describe(Store.Load(), p);
                    lines.Add(Commit(p));
                    return string.Join("\n", lines);
                }
                case "session":
                {
                    var s = Gate.Current();
                    return s == null ? "SESSION none" : "SESSION " + s.DeviceName + " " + s.Network + " " + s.SecondsLeft + (s.Streaming ? " streaming" : "");
                }
                case "disconnect": Gate.DisconnectAll(); return "ok";
                case "unlock": return Gate.TryUnlockSecurity() ? "ok" : "error a session is live";
                case "lock": Gate.LockSecurity(); return "ok";
                case "send":
                {
                    string path = line.Trim().Substring(5);
                    var t = Directory.Exists(path) ? Files.SendPaths(null, new[] { path }) : Files.SendPaths(new[] { path }, null);
                    return "SENDING " + t.Id;
                }
                case "accept":
                    Files.Accept(arg, a.Length > 2 ? a[2] : ".");
                    return "ok";
                case "files":
                    return string.Join("\n", Files.List().Select(t => "FILE " + t.Id + " " + t.State.ToString().ToLowerInvariant() + " " + (t.Outgoing ? "out" : "in") + " " + t.Shown + "/" + t.Total + " " + t.M.name).DefaultIfEmpty("FILE none"));
                case "pulls": AllowPulls = arg == "yes"; return "ok";
            }
            return "error unknown order";
        }

        /// <summary>The pairing link the owner's window shows.</summary>
        public string Link(string code)
        {
            string link = "pcstream://pair?pc=" + Id.Id + "&code=" + Uri.EscapeDataString(code) + "&lan=127.0.0.1:" + LanPort;
            var r = Gate.RoomInfo;
            if (r != null) link += "&room=" + r.Room + "&hosts=" + string.Join(",", r.Hosts) + (r.Stun.Length > 0 ? "&stun=" + r.Stun : "");
            return link;
        }

        public void Dispose()
        {
            stop = true;
            if (Relay != null) Relay.Dispose();
            Files.Disconnect();
            Gate.Dispose();
            foreach (var c in closers) try { c.Dispose(); } catch (SocketException) { }
        }

        static int Main(string[] args)
        {
            string state = "host-state", remote = null; int port = 0;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--state") state = args[i + 1];
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--remote") remote = args[i + 1];
            }
            var sayLock = new object();
            Action<string> say = s => { lock (sayLock) { Console.WriteLine(s); Console.Out.Flush(); } };
            using (var h = new Host(state, port, remote, say))
            {
                say("LAN 127.0.0.1:" + h.LanPort);
                say("ENGINE " + h.Gate.EngineUri);
                if (remote != null) say(h.Gate.RoomInfo == null ? "REMOTE unreadable" : "REMOTE " + string.Join(" ", h.Gate.RoomInfo.Uris));
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try { say(h.Order(line)); }
                    catch (Exception e) { say("error " + e.GetType().Name + ": " + e.Message); }
                }
            }
            return 0;
        }
    }
}
