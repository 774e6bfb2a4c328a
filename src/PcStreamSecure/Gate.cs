using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PcStreamSecure
{
    /// <summary>
    /// One gate in front of everything the PC shares.
    ///
    /// It holds the TLS identity, so a peer is known BEFORE it asks for anything. A paired peer goes
    /// on to log in (SRP); an unpaired one asks to pair, and the owner of the PC decides. Neither
    /// reaches the stream engine until it has been let in, and the deadline and idle rule run
    /// here, where the viewer cannot touch them.
    /// </summary>
    public sealed class Gate : IDisposable
    {
        public const SslProtocols Tls13 = SslProtocols.Tls13;
        public const int HandshakeSeconds = 25;
        public const int MaxHandshakes = 4;

        public readonly Identity Id;
        public readonly Store Store;
        public readonly Audit Audit;
        public readonly RateLimiter Limits;
        private readonly Func<DateTime> utc;
        private readonly Func<long> mono;
        private readonly string stateDir;

        // The shared part: re-read whenever the store changes, checked every quarter of a second.
        private volatile StoreData data;
        private volatile bool stop;

        // What a paired device may learn by asking for status: this PC's name, what it is sharing
        // and whether it is busy. Unpaired devices are denied.
        public string PcName = Environment.MachineName;
        public volatile string SharedProgram = "";
        private readonly Dictionary<string, long> statusSeen = new Dictionary<string, long>();

        // The LAN side can be closed without closing the gate.
        public volatile bool LanOpen = true;

        // The one session.
        private Live live;
        private int handshakes;
        private int relayHandshakes;
        private int pairFails;
        private long epochSeen;
        private long stamp = long.MinValue;
        private readonly object gate = new object();

        // A device can only be on one tunnel at a time: a second one that arrives while this one's
        // password is still being checked is refused, not run next to it.
        private readonly HashSet<string> inFlight = new HashSet<string>();

        // Guards the start of a stream, so a held start and a viewer's request cannot both start one.
        private readonly object startLock = new object();

        // The engine. Its one channel: a random path on loopback.
        private readonly object engineLock = new object();
        private TcpListener engineListener;
        private string engineToken;
        private WsPeer engine;                       // the one engine connection; replaced on reconnect
        private volatile bool engineRegistered;      // the engine has announced itself: producer
        private string pendingDeviceDir;
        public const int EngineWaitSeconds = 20;     // a device waits this long for an engine that has not connected

        // The engine's answer for the session that just ended is still on its way, and a viewer that
        // asks for a new session inside the grace is held until it has gone: the engine has one
        // producer, the new session would join the old one, and the old connection's answer would
        // then strand it.
        public const int EndingEngineGraceMs = 8000;
        private WsPeer endingEngine;                 // the engine answer for a session that has ended
        private long endingSince;

        // After an accepted phone screen, a new session waits out a grace on the engine that was
        // running, so its late answer cannot reach the viewer.
        public const int PhoneScreenGraceMs = 15000;
        private WsPeer phoneScreenEngine;
        private long phoneScreenSince;

        // While the owner changes security settings, no session is admitted.
        private bool securityUnlocked;

        // The pair code, held as a hash; once used it is marked and cannot be used again.
        private string pairHash = "";
        private DateTime pairExpires;

        // The room a paired device is told about.
        public RemoteRoom RoomInfo;

        // What the host wires in: how permissions are applied, how the engine is stopped, and how
        // a phone's screen is asked for.
        public Action<EnginePermissions> ApplyPermissions = p => { };
        public Action<string> KillEngine = why => { };
        public Func<string, int, int, int, bool> PhoneScreen = (device, w, h, dpi) => false;

        // The file-operations master switch, set by the host.
        public Func<bool> FilesOff = () => false;

        private Thread timer;
        private readonly List<TcpListener> listeners = new List<TcpListener>();

        // Reload only when the store changed: every check below reads the policy.
        private void Reload()
        {
            // stamp starts at long.MinValue, so the constructor's first call always loads.
            long s = Store.Stamp();
            if (s == stamp) return;
            stamp = s;
            data = Store.Load();
        }

        public Gate(Identity id, Store store, string stateDir,
            Func<DateTime> utc = null, Func<long> mono = null)
        {
            Id = id; Store = store; this.stateDir = stateDir;
            this.utc = utc ?? (() => DateTime.UtcNow);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Deadlines, idle time and grace windows use this monotonic millisecond count, so a
            // change of wall clock cannot shorten or stretch them. Wall time is only for allowed
            // hours and records.
            this.mono = mono ?? (() => sw.ElapsedMilliseconds);
            Directory.CreateDirectory(stateDir);
            pendingDeviceDir = Path.Combine(stateDir, "pending");
            Directory.CreateDirectory(pendingDeviceDir);
            Audit = new Audit(Path.Combine(stateDir, "activity.jsonl"), this.utc, 2 * 1024 * 1024L);
            Limits = new RateLimiter(Path.Combine(stateDir, "attempts.json"), this.utc);
            Reload();
            timer = new Thread(TimerLoop) { IsBackground = true, Name = "gate-timer" };
            timer.Start();
        }

        public bool TryUnlockSecurity()
        {
            lock (gate)
            {
                // The owner cannot unlock while a session is live. Once unlocked, new logins are
                // denied until LockSecurity.
                if (live != null) return false;
                securityUnlocked = true;
                return true;
            }
        }

        internal void KeepPairFailsForTest(string hash, DateTime expiresUtc)
        {
            lock (gate) { pairHash = hash; pairExpires = expiresUtc; }
        }

        public void LockSecurity()
        {
            // Locking also withdraws any pair code that was set while unlocked.
            lock (gate) { securityUnlocked = false; pairHash = ""; }
        }

        public void SetPairCode(string hash, DateTime expiresUtc)
        {
            // A new code clears the failure count that Pair uses to stop guessing.
            lock (gate) { pairHash = hash; pairExpires = expiresUtc; pairFails = 0; }
        }

        // The message a paired device gets.
        private Dictionary<string, object> PairedMessage()
        {
            var room = RoomInfo;
            return Frame.Msg("paired", "name", Sec.Clean(PcName, 40),
                "room", room == null ? "" : room.Room,
                "hosts", room == null ? "" : string.Join(",", room.Hosts),
                "stun", room == null ? "" : room.Stun);
        }

        // What the owner can choose to disconnect, by the name each device was paired under.
        public string[] DeviceNames()
        {
            var d = data;
            return d == null ? new string[0]
                : d.devices.Where(x => !x.revoked).Select(x => x.name).ToArray();
        }

        public void StopListening()
        {
            lock (listeners)
            {
                foreach (var x in listeners)
                    try { x.Stop(); } catch (SocketException) { }
                listeners.Clear();
            }
        }

        public void Dispose()
        {
            stop = true;
            End("host-closing", false);
            try { if (engine != null) engine.Close(); } catch (IOException) { }
            if (engineListener != null) engineListener.Stop();
            foreach (var x in listeners) try { x.Stop(); } catch (SocketException) { }
        }

        // ---------------------------------------------------------------- enforcement

        private void TimerLoop()
        {
            while (!stop)
            {
                try { Reload(); Enforce(); }
                catch (Exception e) when (e is IOException || e is InvalidOperationException) { }
                Thread.Sleep(250);
            }
        }

        private Device DeviceOf(StoreData d, string id)
        {
            return d == null ? null : d.devices.FirstOrDefault(x => Sec.SameHex(x.id, id) && !x.revoked);
        }

        private void Enforce()
        {
            string reason = null; StoreData d = data;
            long now = mono();
            Live l; lock (gate) { l = live; }
            if (l == null) return;
            Device dv = DeviceOf(d, l.Device);
            // Checks run in this order: unreadable policy, revoked device, changed credentials,
            // deadline, allowed hours, idle, reconnect window. The first that applies gives the
            // end reason.
            if (d == null) reason = "policy-unreadable";
            else if (dv == null) reason = "revoked";
            else if (epochSeen != 0 && d.epoch != epochSeen) reason = "credentials-changed";
            else if (now >= l.Deadline) reason = "deadline";
            else
            {
                Policy p = d.policy;
                if (!p.AllowedNow(utc().ToLocalTime())) reason = "outside-allowed-hours";
                else if (d.policy.idleMinutes > 0 && now - l.LastActivity > d.policy.idleMinutes * 60000L)
                    reason = "idle";
                else if (l.Tunnel == null && l.TicketUntil >= 0 && now > l.TicketUntil)
                    reason = "reconnect-window-over";
            }
            if (reason != null) { End(reason, true); return; }

            // The engine is here now and the device is still waiting: start the held session.
            if (l.StartWaitSince >= 0 && !l.Closed && live == l)
            {
                // If the engine does not register within EngineWaitSeconds, the held start is
                // dropped and the viewer gets an error.
                if (EngineReady()) StartHeld(l);
                else if (now - l.StartWaitSince > EngineWaitSeconds * 1000L)
                {
                    lock (startLock) l.StartWaitSince = -1;
                    Send(l, "sig", "m", new Dictionary<string, object>
                    {
                        { "type", "error" }, { "details", "the PC is not ready" }
                    });
                    Audit.Add("engine-wait-over", l.Device, EngineWaitSeconds + " s");
                }
            }

            // What the device may now do, enacted by the engine. A change is also SAID to the
            // device on its own tunnel, because the engine did the applying and would otherwise
            // be the only one who knew.
            var x = new EnginePermissions
            {
                Mouse = dv.mouse, Keyboard = dv.keyboard, Gamepad = dv.gamepad
            };
            string said = RightsLine(dv, FilesOff());
            // RightsTold is null until the grant has gone out. After that, only a change in the
            // rights line is sent.
            if (l.RightsTold != null && said != l.RightsTold)
            {
                l.RightsTold = said;
                bool filesOff = FilesOff();
                Send(l, "rights", "mouse", dv.mouse, "keyboard", dv.keyboard,
                    "gamepad", dv.gamepad,
                    "send", dv.send && !filesOff, "download", dv.download && !filesOff,
                    "browse", dv.browse && !filesOff);
            }
            // The engine is updated only while a stream runs, and only when the rights differ from
            // what it last got.
            if (l.Sid != null && !x.Equals(l.Applied))
            {
                ApplyPermissions(x);
                l.Applied = x;
                Audit.Add("permissions-applied", l.Device, x.Line());
            }
        }

        private static string RightsLine(Device dv, bool filesOff)
        {
            return (dv.mouse ? "m" : "-") + (dv.keyboard ? "k" : "-") + (dv.gamepad ? "g" : "-")
                + (dv.send && !filesOff ? "s" : "-") + (dv.download && !filesOff ? "d" : "-")
                + (dv.browse && !filesOff ? "b" : "-");
        }

        /// <summary>
        /// The owner disconnects a connected device, or all of them, without revoking anyone.
        /// </summary>
        public void DisconnectAll(string why = "owner-disconnect") { End(why, true); }

        private void End(string why, bool kill)
        {
            Live l;
            // live is swapped out under the lock, so only one caller of End gets the session and
            // does the teardown. Every other caller finds null and returns.
            lock (gate) { l = live; live = null; epochSeen = 0; }
            if (l == null) return;

            // Input rights are withdrawn before the tunnel is told or closed, so nothing the
            // viewer sends afterwards can still act.
            ApplyPermissions(EnginePermissions.None);
            l.Closed = true;
            bool hadSid = l.Sid != null;
            if (l.Tunnel != null)
            {
                try { Frame.Write(l.Tunnel, l.W, Frame.Msg("ended", "why", why)); }
                catch (IOException) { } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
                try { l.Tunnel.Close(); } catch (IOException) { }
            }
            if (hadSid) EngineSend(new Dictionary<string, object>
            {
                { "type", "endSession" }, { "sessionId", l.Sid }
            });
            // Its answer is still on its way; a new session must wait it out rather than join it.
            if (kill && hadSid)
                lock (engineLock) { endingEngine = engine; endingSince = mono(); }

            Audit.Add("session-end", l.Device, why);
            // The engine is stopped only when a stream was running and the end is a kill. Dispose
            // passes false.
            if (kill && hadSid) KillEngine(why);
        }

        private bool EngineReady()
        {
            lock (engineLock)
            {
                if (engine == null || !engineRegistered) return false;
                // A grace applies only while the same engine connection is still in place. A
                // reconnected engine is a new WsPeer and is ready at once.
                if (engine == endingEngine && mono() - endingSince < EndingEngineGraceMs) return false;
                if (engine == phoneScreenEngine && mono() - phoneScreenSince < PhoneScreenGraceMs) return false;
                return true;
            }
        }

        /// <summary>Starts the stream on this device's own tunnel. Call only while holding startLock.</summary>
        private void StartStream(Live l, Device dv)
        {
            // 16 random bytes give a 32-character hex id. The engine's peer id uses its first 8
            // characters.
            string sid = Sec.Hex(Sec.Random(16));
            var x = new EnginePermissions { Mouse = dv.mouse, Keyboard = dv.keyboard, Gamepad = dv.gamepad };
            ApplyPermissions(x);
            l.Applied = x;
            l.Sid = sid;
            Send(l, "sig", "m", new Dictionary<string, object>
            {
                { "type", "sessionStarted" }, { "peerId", "pc" }, { "sessionId", sid }
            });
            // If the engine cannot be reached, the viewer has already been told the session
            // started. It is taken back here with an error, and rights return to none.
            if (!EngineSend(new Dictionary<string, object>
            {
                { "type", "startSession" }, { "peerId", "viewer-" + sid.Substring(0, 8) }, { "sessionId", sid }
            }))
            {
                l.Sid = null;
                ApplyPermissions(EnginePermissions.None);
                l.Applied = EnginePermissions.None;
                Send(l, "sig", "m", new Dictionary<string, object>
                {
                    { "type", "error" }, { "details", "the PC is not ready" }
                });
            }
        }

        // Start a session that was held for the engine to register: the timer and the engine's
        // connection both try, and the first one in wins.
        private void StartHeld(Live l)
        {
            lock (startLock)
            {
                // Lock order is startLock, then gate. The session may have been ended or replaced
                // between the caller's snapshot and this point.
                bool current; lock (gate) current = live == l;
                // Exactly one of the timer and the engine's registration gets past here. The
                // winner clears StartWaitSince, which turns the other back.
                if (l.StartWaitSince < 0 || l.Closed || !current || l.Sid != null
                    || l.Tunnel == null || !EngineReady()) return;
                l.StartWaitSince = -1;
                Device dv = DeviceOf(data, l.Device);
                if (dv == null) { End("revoked", true); return; }
                StartStream(l, dv);
                Audit.Add("start-after-engine-wait", l.Device, "");
            }
        }

        // --------------------------------------------------------------- the session tunnel

        /// <summary>The session in progress, for the owner's window.</summary>
        public SessionInfo Current()
        {
            lock (gate)
            {
                if (live == null) return null;
                return new SessionInfo
                {
                    DeviceId = live.Device,
                    DeviceName = live.Name,
                    Network = live.Network,
                    StartedUtc = live.Started,
                    SecondsLeft = Math.Max(0, (live.Deadline - mono()) / 1000),
                    Streaming = live.Sid != null,
                };
            }
        }

        /// <summary>
        /// Whether this device holds the session, without taking a Current() snapshot.
        /// </summary>
        public bool IsLive(string deviceId)
        {
            lock (gate) { return live != null && Sec.SameHex(live.Device, deviceId); }
        }

        /// <summary>The device record for this id, for the window.</summary>
        public Device FindDevice(string id) { return DeviceOf(data, id); }

        // Whether the policy lets devices in over the relay.
        public bool InternetAllowed
        {
            get { StoreData d = data; return d != null && d.policy.InternetOn(); }
        }

        /// <summary>The address the engine is listening on, once this gate is started.</summary>
        public string EngineUri { get; private set; }

        // ------------------------------------------------------------ the engine's door

        public void StartEngineSide()
        {
            engineToken = Sec.Hex(Sec.Random(32));
            engineListener = new TcpListener(IPAddress.Loopback, 0);
            engineListener.Start();
            EngineUri = "ws://127.0.0.1:" + ((IPEndPoint)engineListener.LocalEndpoint).Port
                + "/" + engineToken;
            new Thread(() =>
            {
                while (!stop)
                {
                    TcpClient c;
                    try { c = engineListener.AcceptTcpClient(); }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException
                        || e is InvalidOperationException) { break; }
                    new Thread(() => EngineConn(c)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true, Name = "gate-engine" }.Start();
        }

        private void EngineConn(TcpClient c)
        {
            WsPeer p = null;
            try
            {
                c.NoDelay = true;
                p = WsPeer.Accept(c.GetStream(), path =>
                    Sec.SameHex(path.TrimStart('/'), engineToken));
                if (p == null) { Audit.Add("engine-socket-refused", "", "bad token"); return; }
                lock (engineLock)
                {
                    // A second connection of the same kind ends the first.
                    if (engine != null)
                    {
                        try { engine.Close(); } catch (IOException) { }
                    }
                    engine = p;
                    engineRegistered = false;
                }
                Live l; lock (gate) l = live;
                // A stream on the replaced engine cannot go on. The viewer is told it ended, and
                // its rights are dropped.
                if (l != null && l.Sid != null)
                {
                    string abandoned = l.Sid; l.Sid = null;
                    ApplyPermissions(EnginePermissions.None);
                    Send(l, "sig", "m", new Dictionary<string, object>
                    {
                        { "type", "endSession" }, { "sessionId", abandoned }
                    });
                }
                p.Send(Sec.Json.Serialize(new Dictionary<string, object>
                { { "type", "welcome" }, { "peerId", "engine" } }));
                string text;
                while ((text = p.Receive()) != null)
                {
                    Dictionary<string, object> m;
                    try { m = Sec.Json.DeserializeObject(text) as Dictionary<string, object>; }
                    catch (ArgumentException) { continue; }
                    if (m == null) continue;
                    string t = Frame.Str(m, "type");
                    if (t == "setPeerStatus")
                    {
                        // Registration does three things: it tells the viewer the PC is a
                        // producer, echoes the roles to the engine, and starts any session held
                        // while waiting.
                        engineRegistered = true;
                        Live current; lock (gate) current = live;
                        if (current != null) Send(current, "sig", "m", new Dictionary<string, object>
                        {
                            { "type", "peerStatusChanged" }, { "peerId", "pc" },
                            { "roles", new[] { "producer" } }, { "meta", new Dictionary<string, object>
                            { { "name", "PC-Stream-Live-Desktop" } } }
                        });
                        p.Send(Sec.Json.Serialize(new Dictionary<string, object>
                        { { "type", "peerStatusChanged" }, { "peerId", "engine" },
                          { "roles", m.ContainsKey("roles") ? m["roles"] : new object[0] },
                          { "meta", m.ContainsKey("meta") ? m["meta"] : null } }));
                        Live held; lock (gate) held = live;
                        if (held != null && held.StartWaitSince >= 0) StartHeld(held);
                        continue;
                    }
                    // Only peer and endSession messages are forwarded to the viewer; the engine's
                    // other messages go no further.
                    if (t != "peer" && t != "endSession")
                        continue;
                    Live l2; lock (gate) l2 = live;
                    // Messages for a session that is no longer current are dropped, so a late
                    // answer never reaches a new viewer.
                    if (l2 == null || l2.Sid == null || Frame.Str(m, "sessionId") != l2.Sid)
                        continue;
                    if (t == "endSession")
                    {
                        l2.Sid = null;
                        ApplyPermissions(EnginePermissions.None);
                        l2.Applied = EnginePermissions.None;
                    }
                    Send(l2, "sig", "m", m);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException
                || e is InvalidOperationException || e is SocketException) { }
            finally
            {
                lock (engineLock)
                {
                    // Only the connection still in place is cleared. A newer engine that already
                    // replaced this one is left alone.
                    if (engine == p) { engine = null; engineRegistered = false; }
                    if (endingEngine == p) endingEngine = null;
                }
                try { c.Close(); } catch (SocketException) { }
            }
        }

        private bool EngineSend(Dictionary<string, object> m)
        {
            WsPeer p;
            lock (engineLock) p = engine;
            if (p == null) return false;
            try { p.Send(Sec.Json.Serialize(m)); return true; }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException
                || e is InvalidOperationException) { return false; }
        }

        private void Send(Live l, string t, params object[] kv)
        {
            Stream s = l.Tunnel;
            if (s == null) return;
            try { Frame.Write(s, l.W, Frame.Msg(t, kv)); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException
                || e is InvalidOperationException) { }
        }

        // ------------------------------------------------------------- direct (LAN) listener
        public int ListenDirect(IPAddress address, int port)
        {
            var l = new TcpListener(address, port);
            l.Start();
            lock (listeners) listeners.Add(l);
            new Thread(() =>
            {
                while (!stop)
                {
                    TcpClient c;
                    try { c = l.AcceptTcpClient(); }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException
                        || e is InvalidOperationException) { break; }
                    // The address is read before the work is queued, while the socket is sure to
                    // be open.
                    string who = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
                    c.NoDelay = true;
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { Handle(c.GetStream(), "lan " + who, false); }
                        finally { try { c.Close(); } catch (SocketException) { } }
                    });
                }
            }) { IsBackground = true, Name = "gate-lan" }.Start();
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        // ------------------------------------------------------- the one decision

        public void Handle(Stream net, string network, bool viaRelay)
        {
            lock (gate)
            {
                // At most 4 handshakes at once, and at most 2 of them through the relay, so relay
                // traffic can never fill every slot.
                if (handshakes >= MaxHandshakes || (viaRelay && relayHandshakes >= 2))
                { Audit.Add("connection-refused", "", "too many at once: " + network); return; }
                handshakes++;
                if (viaRelay) relayHandshakes++;
            }
            SslStream ssl = null;
            Timer guard = null;
            bool counted = true;
            string device = "";
            try
            {
                // A stalled handshake or SRP exchange would otherwise hold one of the
                // MaxHandshakes slots forever. After 25 s this closes the raw stream under it,
                // which makes the pending read throw. It is disposed once a session is attached,
                // and before a pairing request, whose wait for the owner has its own deadline.
                guard = new Timer(_ => { try { net.Close(); } catch (IOException) { } },
                    null, HandshakeSeconds * 1000, Timeout.Infinite);
                // The callback accepts any client that shows a certificate, with no chain or name
                // check. The device's identity is derived from the raw certificate below, so a
                // peer is recognised by its certificate itself and not by who issued it.
                ssl = new SslStream(net, false, (s, c, ch, e) => c != null);
                ssl.AuthenticateAsServer(Id.Cert, true, Gate.Tls13, false);
                // Anything below TLS 1.3, or a session without a client certificate, is refused
                // before a single frame is read.
                if (ssl.SslProtocol != Gate.Tls13 || ssl.RemoteCertificate == null)
                    throw new Refused("tls");
                device = Sec.CertId(ssl.RemoteCertificate.GetRawCertData());
                var hello = Frame.Read(ssl);
                string mode = Frame.Str(hello, "mode");
                object w = new object();
                var d0 = data;
                if (d0 == null) { Deny(ssl, w, device, "policy-unreadable", network); return; }

                // Relay connections need the policy's internet switch and LAN ones need LanOpen.
                // Pairing and status requests must pass these too.
                if (viaRelay && !d0.policy.InternetOn()) { Deny(ssl, w, device, "internet-off", network); return; }
                if (!viaRelay && !LanOpen) { Deny(ssl, w, device, "lan-off", network); return; }
                if (mode == "pair") { guard.Dispose(); guard = null; Pair(ssl, w, device, hello, network); return; }
                if (mode == "status") {
                    // Paired devices only, and one small frame.
                    if (DeviceOf(d0, device) == null)
                    { Deny(ssl, w, device, "unknown-or-revoked-device", network); return; }
                    Status(ssl, w, device, d0); return;
                }
                if (mode != "session" && mode != "resume")
                { Deny(ssl, w, device, "mode", network); return; }

                bool busy;
                // This is only an early refusal. Login checks the flag again under the lock,
                // because the owner may unlock during the SRP exchange.
                lock (gate) busy = securityUnlocked;
                if (busy)
                { Deny(ssl, w, device, "owner-changing-security", network); return; }
                var dv = DeviceOf(d0, device);
                if (dv == null) { Deny(ssl, w, device, "unknown-or-revoked-device", network); return; }
                Policy pol = d0.policy;
                var now = utc();
                if (!pol.AllowedNow(now.ToLocalTime())) { Deny(ssl, w, device, "outside-allowed-hours", network); return; }

                lock (gate)
                {
                    // A second tunnel from the same device is refused while the first is still in
                    // Login or Resume. The finally below always frees the entry, whatever the
                    // outcome.
                    if (!inFlight.Add(device))
                    { Deny(ssl, w, device, "busy", network); return; }
                }
                Live attached;
                try
                {
                    attached = mode == "resume"
                        ? Resume(ssl, w, device, dv, hello, network)
                        : Login(ssl, w, device, dv, d0, hello, network);
                }
                finally { lock (gate) inFlight.Remove(device); }
                if (attached == null) return;
                guard.Dispose();
                guard = null;
                // Once attached, the connection stops counting as a handshake. Clearing counted
                // keeps the finally block from releasing the same slot a second time.
                lock (gate) { handshakes--; if (viaRelay) relayHandshakes--; counted = false; }
                Serve(attached, ssl);
            }
            catch (Refused r)
            {
                Audit.Add("connection-refused", device, r.Why + ": " + network);
            }
            catch (Exception e) when (e is IOException || e is AuthenticationException
                || e is ObjectDisposedException || e is InvalidOperationException
                || e is SocketException || e is NotSupportedException)
            { Audit.Add("connection-failed", device, e.GetType().Name + ": " + network); }
            finally
            {
                if (guard != null) guard.Dispose();
                if (counted)
                    lock (gate) { handshakes--; if (viaRelay) relayHandshakes--; }
                try { if (ssl != null) ssl.Close(); else net.Close(); }
                catch (IOException) { }
            }
        }

        // Asked by a paired device: whether this PC is sharing and whether it is busy. One small
        // frame, and at most one answer a second per device.
        private void Status(Stream s, object w, string device, StoreData d)
        {
            long now = mono(); bool slow;
            lock (gate)
            {
                long last;
                // At most one answer per device per second. Above 64 entries the table is emptied,
                // which bounds its size but also forgets every device's last time.
                slow = statusSeen.TryGetValue(device, out last) && now - last < 1000;
                if (!slow) statusSeen[device] = now;
                if (statusSeen.Count > 64) statusSeen.Clear();
            }
            if (slow) { Frame.Write(s, w, Frame.Msg("denied", "why", "slow")); return; }
            Live l; lock (gate) l = live;
            bool mine = l != null && Sec.SameHex(l.Device, device);
            bool busy = l != null && !mine;
            Device b = busy ? DeviceOf(d, l.Device) : null;
            Frame.Write(s, w, Frame.Msg("status",
                "sharing", true, "busy", busy, "by", b == null ? "" : Sec.Clean(b.name, 40),
                "mine", mine, "program", Sec.Clean(SharedProgram ?? "", 60),
                "allowed", d.policy.AllowedNow(utc().ToLocalTime()),
                "ready", EngineReady(), "name", Sec.Clean(PcName, 40)));
        }

        private void Deny(Stream s, object w, string device, string why, string network)
        {
            Audit.Add("connection-denied", device, why + ": " + network);
            try { Frame.Write(s, w, Frame.Msg("denied", "why", why)); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        }

        // ------------------------------------------------------------ login and resume

        private Live Login(Stream s, object w, string device, Device dv, StoreData d,
            Dictionary<string, object> hello, string network)
        {
            if (Limits.Blocked(device)) { Deny(s, w, device, "blocked", network); return null; }
            int wait = Limits.Wait(device);
            if (wait > 0)
            {
                Audit.Add("login-throttled", device, wait + " s: " + network);
                Frame.Write(s, w, Frame.Msg("denied", "why", "wait", "seconds", wait));
                return null;
            }

            var v = Store.LoadVerifier();
            if (v == null) { Deny(s, w, device, "no-password-set", network); return null; }

            byte[] cnonce = Sec.Unhex(Frame.Str(hello, "nonce"));
            if (cnonce.Length != 32) throw new Refused("nonce");
            byte[] snonce = Sec.Random(32);

            // The scrypt step is the whole cost of the handshake: creating the server half starts it on another
            // core while the challenge goes out, because the device asks nothing until that challenge arrives.
            Task<Password.Server> start = Task.Run(() => new Password.Server(v));
            Frame.Write(s, w, Frame.Msg("srp",
                "salt", v.salt, "m", v.m, "i", v.i, "p", v.p, "nonce", Sec.Hex(snonce)));
            var first = Frame.Read(s);
            if (Frame.Str(first, "t") != "srp-a") throw new Refused("order");
            Password.Server srp = start.GetAwaiter().GetResult();
            Frame.Write(s, w, Frame.Msg("srp-b", "b", srp.B));
            var second = Frame.Read(s);
            if (Frame.Str(second, "t") != "srp-m1") throw new Refused("order");

            byte[] key; string m2;
            try { key = srp.Verify(Frame.Str(first, "a"), Frame.Str(second, "m1"), out m2); }
            catch (Refused)
            {
                Limits.Fail(device);
                Audit.Add("login-failed", device, network);
                // Blocked is checked after Fail, so the attempt that reaches the limit is already
                // answered with "blocked" and not with a wait.
                if (Limits.Blocked(device))
                {
                    Audit.Add("device-blocked", device,
                        "10 wrong passwords: " + network);
                    Frame.Write(s, w, Frame.Msg("denied", "why", "blocked"));
                }
                else Frame.Write(s, w, Frame.Msg("denied", "why", "password",
                    "seconds", Limits.Wait(device)));
                return null;
            }

            // The server's proof, with the channel binding, and then the device's own half of it: only
            // a device holding the same key can produce that tag, so a captured srp-m1 is useless.
            Frame.Write(s, w, Frame.Msg("srp-m2", "m2", m2,
                "bind", Password.Bind(key, "host", Id.Id, device, snonce, cnonce)));
            var third = Frame.Read(s);
            // The device must return the tag derived with the "device" label. A peer that only
            // replays srp-m1 cannot produce it, and a mismatch counts as a failed login.
            if (Frame.Str(third, "t") != "bind" || !Sec.SameHex(Frame.Str(third, "mac"),
                Password.Bind(key, "device", Id.Id, device, snonce, cnonce)))
            { Limits.Fail(device); Audit.Add("login-failed", device, "channel binding: " + network); return null; }

            Limits.Reset(device);
            long now = mono();
            int maxMinutes = d.policy.maxSessionMinutes;
            // A policy of 0 or less means no limit, kept as long.MaxValue / 2 so later arithmetic
            // on it has room to spare. For example, 90 minutes gives now + 5,400,000 ms.
            long deadline = maxMinutes <= 0 ? long.MaxValue / 2 : now + maxMinutes * 60000L;
            var l = new Live { Device = device, Name = dv.name, Network = network, Tunnel = s,
                Deadline = deadline, LastActivity = now, Started = utc() };

            lock (gate)
            {
                if (securityUnlocked)
                { Audit.Add("connection-denied", device, "owner-changing-security: " + network);
                  Frame.Write(s, w, Frame.Msg("denied", "why", "owner-changing-security")); return null; }
                // A different device holding the session is refused. The same device replaces its
                // own earlier session below.
                if (live != null && !Sec.SameHex(live.Device, device))
                { Audit.Add("connection-denied", device, "another session active: " + network);
                  Frame.Write(s, w, Frame.Msg("denied", "why", "another-session")); return null; }
            }
            if (Current() != null) End("replaced-by-same-device", true);

            // The credential epoch is recorded here. Enforce ends the session as soon as the store
            // shows another epoch, and End sets it back to 0, which means "not tracking".
            lock (gate)
            {
                // Another device may have signed in while this one waited outside the lock.
                if (live != null && !Sec.SameHex(live.Device, device))
                { Audit.Add("connection-denied", device, "another session active: " + network);
                  Frame.Write(s, w, Frame.Msg("denied", "why", "another-session")); return null; }
                live = l; epochSeen = d.epoch;
            }
            AskPhoneScreen(device, hello);
            Grant(l, d, dv);
            Audit.Add("session-start", device, dv.name + ": " + network);
            return l;
        }

        private void AskPhoneScreen(string device, Dictionary<string, object> hello)
        {
            int w = Num(hello, "sw"), h = Num(hello, "sh"), dpi = Num(hello, "dpi");
            bool changed = false;
            try { changed = w > 0 && h > 0 && PhoneScreen(device, w, h, dpi); }
            catch (Exception e)
            {
                Audit.Add("phone-screen-failed", device, e.GetType().Name);
            }
            // Once the phone's screen was set, the engine running now is given PhoneScreenGraceMs
            // before it may serve a new session.
            if (changed)
                lock (engineLock)
                {
                    phoneScreenEngine = engine;
                    phoneScreenSince = mono();
                }
        }

        private static int Num(Dictionary<string, object> h, string k)
        {
            object o;
            if (h == null || !h.TryGetValue(k, out o) || o == null || o is bool) return 0;
            try
            {
                // bool is refused above because it would convert to 1. Only 1 to 99,999 passes;
                // anything else, including a bad value, gives 0.
                long n = Convert.ToInt64(o, System.Globalization.CultureInfo.InvariantCulture);
                return n > 0 && n < 100000 ? (int)n : 0;
            }
            catch (Exception e)
            {
                if (e is FormatException || e is InvalidCastException || e is OverflowException)
                    return 0;
                throw;
            }
        }

        // What the device is allowed right now, said the same way at login and on reconnect - it always
        // applies the message, so a resumed tunnel must not hold the permissions of the first one.
        private void Grant(Live l, StoreData d, Device dv)
        {
            // Recording the line at grant time means Enforce only sends rights when they change
            // afterwards.
            l.RightsTold = RightsLine(dv, FilesOff());
            string ticket = "";
            // The raw ticket goes only to the device; only its SHA-256 is kept. With reconnect
            // off, no ticket exists and Resume always denies.
            if (d.policy.reconnectSeconds > 0)
            {
                byte[] t = Sec.Random(32);
                ticket = Sec.Hex(t);
                l.TicketHash = Sec.Hex(Sec.Sha256(t));
            }
            else l.TicketHash = null;
            // Any deadline at or above a quarter of long.MaxValue can only be the "no limit"
            // value, and is reported as -1 seconds.
            Send(l, "grant", "seconds", l.Deadline >= long.MaxValue / 4 ? -1 : (l.Deadline - mono()) / 1000,
                "ticket", ticket, "reconnectSeconds", d.policy.reconnectSeconds,
                "mouse", dv.mouse, "keyboard", dv.keyboard, "gamepad", dv.gamepad,
                "send", dv.send && !FilesOff(), "download", dv.download && !FilesOff(),
                "browse", dv.browse && !FilesOff());
        }

        private Live Resume(Stream s, object w, string device, Device dv,
            Dictionary<string, object> hello, string network)
        {
            StoreData d = data;
            if (d == null) { Deny(s, w, device, "policy-unreadable", network); return null; }
            Live l; lock (gate) l = live;
            // A malformed ticket becomes empty bytes. Its hash cannot match the stored one, so it
            // is simply denied.
            byte[] ticket; try { ticket = Sec.Unhex(Frame.Str(hello, "ticket")); }
            catch (Refused) { ticket = new byte[0]; }
            // A resume needs all of these: the live session, the same device, a matching ticket,
            // an open reconnect window if the tunnel is gone, and time before the deadline.
            if (l == null || l.Closed || !Sec.SameHex(l.Device, device) || l.TicketHash == null
                || !Sec.SameHex(l.TicketHash, Sec.Hex(Sec.Sha256(ticket)))
                || (l.Tunnel == null && (l.TicketUntil < 0 || mono() > l.TicketUntil))
                || mono() >= l.Deadline)
            { Deny(s, w, device, "ticket", network); return null; }

            // Whatever was streaming on the old tunnel ends with it, and the ticket is spent: a new
            // one comes with the grant.
            Stream old = l.Tunnel;
            string abandoned = l.Sid; l.Sid = null;
            if (abandoned != null)
            {
                ApplyPermissions(EnginePermissions.None);
                l.Applied = EnginePermissions.None;
                EngineSend(new Dictionary<string, object>
                {
                    { "type", "endSession" }, { "sessionId", abandoned }
                });
            }
            // A start still held for the engine belongs to the old tunnel and is dropped. The
            // viewer must ask again.
            lock (startLock) l.StartWaitSince = -1;
            // The ticket is spent as soon as it is used. Grant issues a new one for the new
            // tunnel.
            l.TicketHash = null; l.TicketUntil = -1;
            l.Tunnel = s;
            // The old stream is closed only after Tunnel points at the new one, so the old Serve
            // loop exits without ending the session.
            if (old != null) try { old.Close(); } catch (IOException) { }

            l.Network = network; l.LastActivity = mono();
            AskPhoneScreen(device, hello);
            Grant(l, d, dv);
            Audit.Add("session-resumed", device, network);
            return l;
        }

        // ---------------------------------------------------------- the tunnel

        private void Serve(Live l, Stream s)
        {
            string sid = null;
            try
            {
                while (!l.Closed)
                {
                    var m = Frame.Read(s);
                    // Any frame at all resets the idle clock, "activity" included.
                    l.LastActivity = mono();
                    string t = Frame.Str(m, "t");
                    if (t == "sig")
                    {
                        object o;
                        var inner = (m.TryGetValue("m", out o) ? o : null) as Dictionary<string, object>;
                        if (inner != null) Inner(l, inner);
                    }
                    else if (t == "activity") { /* the idle clock is already kept above */ }
                    else if (t == "bye") { End("viewer-left", l.Sid != null); return; }
                    else Audit.Add("denied-action", l.Device, "unknown message " + Sec.Clean(t, 32));
                }
            }
            catch (Exception e) when (e is IOException || e is Refused || e is ObjectDisposedException
                || e is InvalidOperationException) { }

            // Only the tunnel that still belongs to the live session tears down. After a resume,
            // the old tunnel's Serve finds l.Tunnel != s and just returns.
            bool current; lock (gate) current = live == l;
            if (!current || l.Closed || l.Tunnel != s) return;
            lock (startLock) l.StartWaitSince = -1;
            l.Tunnel = null; sid = l.Sid; l.Sid = null;
            ApplyPermissions(EnginePermissions.None);
            l.Applied = EnginePermissions.None;
            if (sid != null) EngineSend(new Dictionary<string, object>
            {
                { "type", "endSession" }, { "sessionId", sid }
            });
            StoreData d = data;
            int reconnect = d == null ? 0 : d.policy.reconnectSeconds;
            // Without a ticket, or with reconnect switched off, the loss ends the session.
            // Otherwise the session stays, without a tunnel, for the reconnect window.
            // End is given the stream's id back, so it stops the engine and sets the ending grace.
            if (l.TicketHash == null || reconnect <= 0) { l.Sid = sid; End("connection-lost", sid != null); }
            else
            {
                // For example, reconnectSeconds = 30 lets a resume in until now + 30,000 ms.
                // Enforce ends the session after that.
                l.TicketUntil = mono() + reconnect * 1000L;
                Audit.Add("session-interrupted", l.Device, reconnect + " s to reconnect");
            }
        }

        // Only what the viewer is genuinely allowed to send reaches the engine, and the mouse,
        // keyboard and gamepad are applied by the engine, where the deadline and the idle rule
        // can take them away. Anything else is ended here.
        private void Inner(Live l, Dictionary<string, object> m)
        {
            string t = Frame.Str(m, "type");
            switch (t)
            {
                case "setPeerStatus":
                    Send(l, "sig", "m", new Dictionary<string, object>
                    {
                        { "type", "peerStatusChanged" }, { "peerId", "viewer" },
                        { "roles", new[] { "listener" } }, { "meta", null }
                    });
                    break;
                case "list":
                    Send(l, "sig", "m", new Dictionary<string, object>
                    {
                        { "type", "list" }, { "producers", new Dictionary<string, object>[] {
                            new Dictionary<string, object> { { "id", "pc" },
                                { "meta", new Dictionary<string, object> { { "name", "PC-Stream-Live-Desktop" } } } } } }
                    });
                    break;

                case "startSession":
                    Device dv = DeviceOf(data, l.Device);
                    if (dv == null) { End("revoked", true); return; }
                    lock (startLock)
                    {
                        // One stream per session: a second start is refused while one runs or is
                        // held.
                        if (l.Sid != null || l.StartWaitSince >= 0)
                        {
                            Send(l, "sig", "m", new Dictionary<string, object>
                            {
                                { "type", "error" }, { "details", "already streaming" }
                            });
                            break;
                        }
                        // The start is held, not refused. The timer or the engine's registration
                        // starts it later.
                        if (!EngineReady()) { l.StartWaitSince = mono(); Audit.Add("start-waits-for-engine", l.Device, ""); break; }
                        StartStream(l, dv);
                    }
                    break;

                case "peer":
                    if (l.Sid == null || Frame.Str(m, "sessionId") != l.Sid)
                    { Audit.Add("denied-action", l.Device, "peer message for another session"); break; }
                    var engineMessage = new Dictionary<string, object>
                    {
                        { "type", "peer" }, { "sessionId", l.Sid }
                    };
                    var description = m.ContainsKey("sdp") ? m["sdp"] as Dictionary<string, object> : null;
                    var candidate = m.ContainsKey("ice") ? m["ice"] as Dictionary<string, object> : null;
                    if (description != null)
                    {
                        // Offers come only from the engine; the viewer may send only an answer or
                        // ICE candidates.
                        if (Frame.Str(description, "type") != "answer")
                        { Audit.Add("denied-action", l.Device, "viewer sent a non-answer SDP"); break; }
                        engineMessage["sdp"] = description;
                    }
                    else if (candidate != null) engineMessage["ice"] = candidate;
                    else break;
                    EngineSend(engineMessage);
                    break;

                case "endSession":
                    if (l.Sid == null || Frame.Str(m, "sessionId") != l.Sid) break;
                    string sid = l.Sid; l.Sid = null;
                    ApplyPermissions(EnginePermissions.None);
                    l.Applied = EnginePermissions.None;
                    EngineSend(new Dictionary<string, object>
                    {
                        { "type", "endSession" }, { "sessionId", sid }
                    });
                    break;

                default:
                    Audit.Add("denied-action", l.Device, "inner message " + Sec.Clean(t, 32));
                    break;
            }
        }

        // ------------------------------------------------------------- pairing

        // A device that has never been paired tells the PC it exists. The owner decides, in a
        // window open on the screen; if nobody decides in five minutes it is refused, so a device
        // that was abandoned is not left dangling.
        private void Pair(Stream s, object w, string device, Dictionary<string, object> hello, string network)
        {
            StoreData d = data;
            // No pairing while a session is live.
            if (Current() != null) { Deny(s, w, device, "pairing-while-session-active", network); return; }
            // An already-paired device just gets the paired message again, and the code is left
            // untouched.
            if (DeviceOf(d, device) != null) { Frame.Write(s, w, PairedMessage()); return; }

            // After 5 wrong codes, pairing is refused until SetPairCode sets a new code.
            lock (gate) { if (pairFails >= 5) { Deny(s, w, device, "too-many-pairing-attempts", network); return; } }
            string h; DateTime exp;
            lock (gate) { h = pairHash; exp = pairExpires; }
            string supplied = Sec.Hex(Sec.Sha256(Encoding.UTF8.GetBytes(Frame.Str(hello, "code"))));
            // The code must be set, unexpired and matching, and it must not have been used before.
            // Every failure here counts towards the limit of 5.
            if (h.Length == 0 || utc() >= exp || !Sec.SameHex(h, supplied) || UsedCode(h))
            {
                lock (gate) pairFails++;
                Deny(s, w, device, "pairing-code", network); return;
            }
            // The code is spent before the owner decides, so it cannot be used again even if the
            // owner refuses.
            MarkUsed(h);
            lock (gate) pairFails = 0;
            string name = Sec.Clean(Frame.Str(hello, "name"), 40);
            if (name.Length == 0) name = "Device";

            // One file per device id, and a second request from the same device overwrites it. The
            // owner approves by adding the device to the store, and refuses by deleting this file.
            string file = Path.Combine(pendingDeviceDir, device + ".json");
            File.WriteAllText(file, Sec.Json.Serialize(
                new Dictionary<string, object> { { "id", device }, { "name", name },
                    { "network", network }, { "utc", utc().ToString("o") } }));
            Audit.Add("pairing-requested", device, name + ": " + network);
            Frame.Write(s, w, Frame.Msg("pair-wait"));

            // 5 × 60 × 1000 = 300,000 ms for the owner to decide.
            long deadline = mono() + 5 * 60 * 1000;
            while (mono() < deadline && !stop)
            {
                Thread.Sleep(300);
                if (DeviceOf(data, device) != null)
                {
                    Frame.Write(s, w, PairedMessage());
                    try { File.Delete(file); } catch (IOException) { }
                    Audit.Add("device-paired", device, name);
                    return;
                }
                if (!File.Exists(file)) break;                  // the owner refused it
            }
            try { File.Delete(file); } catch (IOException) { }
            Deny(s, w, device, "owner-did-not-approve", network);
        }

        /// <summary>
        /// The marker is named after the first 32 hex characters of the hash, so h must hold at
        /// least 32. Pair reaches these only after the empty case has failed.
        /// </summary>
        private bool UsedCode(string h) { return File.Exists(Path.Combine(stateDir, "used-" + h.Substring(0, 32))); }
        private void MarkUsed(string h) { File.WriteAllText(Path.Combine(stateDir, "used-" + h.Substring(0, 32)), ""); }

        /// <summary>The devices waiting for the owner, one file each, written by the listener.</summary>
        public string[] PendingDevices()
        {
            try { return Directory.GetFiles(pendingDeviceDir, "*.json").Select(File.ReadAllText).ToArray(); }
            catch (IOException) { return new string[0]; }
        }

        private sealed class Live
        {
            public string Sid;
            public Stream Tunnel;
            /// <summary>
            /// -1 in TicketUntil and StartWaitSince means "not set".
            /// </summary>
            public long Deadline, LastActivity, TicketUntil = -1, StartWaitSince = -1;
            public string TicketHash;
            public DateTime Started;
            public EnginePermissions Applied;
            public bool Closed;
            public string RightsTold;
            public string Device = "";
            public string Name = "";
            public string Network = "";
            public readonly object W = new object();
        }
    }
}
