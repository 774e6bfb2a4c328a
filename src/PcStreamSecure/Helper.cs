/*
 * A line-based helper process driven through standard input and output: Main reads one command per
 * line and answers with lines such as STATE, URI, ERROR, FILE and PCSTATUS. Pairing and sessions
 * run on a background thread through Start, and at most one such operation is held in current;
 * starting another or cancelling tears the previous one down first. A session dials the device,
 * resumes with the stored ticket or signs in with a password, announces a local proxy URI and
 * redials while a held session allows it. File transfers share one engine, which a polling thread
 * turns into FILE lines, plus a file link that runs only alongside a session. Every write to
 * output happens under sayLock, so lines from different threads never interleave.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace PcStreamSecure {
    static class Helper {
        static TextWriter output; static TextReader input;
        static readonly object sayLock = new object();
        /// <summary>
        /// me is this device's identity and cfg the pairing, null while unpaired; ticket is the
        /// session-resume ticket, empty when there is none. Operation, status and command threads
        /// all read them.
        /// </summary>
        static Identity me; static volatile DeviceConfig cfg; static volatile string ticket = "";

        // ---------- one connection operation at a time ----------
        sealed class Op {
            /// <summary>
            /// Set only under sayLock, which Say also takes, so once it is true no further line
            /// from this operation can reach the output.
            /// </summary>
            public volatile bool Cancelled;
            /// <summary>
            /// Filled in as the operation advances, so that CancelCurrent on another thread can
            /// close whatever has been opened so far.
            /// </summary>
            public DeviceDial.SslHolder Conn;
            public Tunnel T; public ClientProxy Proxy;
            /// <summary>
            /// Set on cancel; it wakes Wait and the WaitAny in Session immediately.
            /// </summary>
            public readonly ManualResetEventSlim Stop = new ManualResetEventSlim();
            /// <summary>
            /// Returns false once cancelled, and callers use that as their signal to stop.
            /// </summary>
            public bool Say(string s) { lock (sayLock) { if (Cancelled) return false; output.WriteLine(s); output.Flush(); return true; } }
            // true if we should carry on; false when cancelled (sleep woken)
            public bool Wait(int ms) { return !Stop.Wait(ms); }
        }
        /// <summary>
        /// Guards current, which is null while no operation runs.
        /// </summary>
        static readonly object opLock = new object();
        static Op current;
        /// <summary>
        /// Unconditional; used for lines that do not belong to an operation.
        /// </summary>
        static void Say(string s) { lock (sayLock) { output.WriteLine(s); output.Flush(); } }
        /// <summary>
        /// Milliseconds from the monotonic Stopwatch, so clock changes do not move reconnect
        /// deadlines or the status cache; with a frequency of 10,000,000 and a timestamp of
        /// 25,000,000 it gives 2500.
        /// </summary>
        static long Mono() { return Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency; }
        // Where incoming files go.
        static string dest = "";
        static string LogDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCStreamViewer"); } }
        /// <summary>
        /// Records the exception type and stack trace but not the message. Its own failures are
        /// swallowed so that logging can never throw into the caller.
        /// </summary>
        static void Note(Exception e, string where) {
            try { Directory.CreateDirectory(LogDir);
                  File.AppendAllText(Path.Combine(LogDir, "helper-crash.txt"),
                      DateTime.Now.ToString("s") + " " + where + ": " + e.GetType().FullName + "\r\n" + e.StackTrace + "\r\n"); }
            catch (Exception) { } }

        /// <summary>
        /// Detaches current under opLock first, so only one caller tears an operation down and the
        /// Start thread's finally sees it is no longer its own. Marking it cancelled under sayLock
        /// waits for any line being written to finish, then Stop wakes sleepers before the proxy
        /// and connection are closed.
        /// </summary>
        static void CancelCurrent(bool bye) {
            Op op; lock (opLock) { op = current; current = null; }
            if (op == null) return;
            lock (sayLock) op.Cancelled = true;
            op.Stop.Set();
            var t = op.T;
            // Best effort; a failed goodbye is ignored because the connection is being dropped
            // anyway.
            if (bye && t != null && t.S != null) { try { Frame.Write(t.S, t.W, Frame.Msg("bye")); } catch (Exception) { } }
            try { if (op.Proxy != null) op.Proxy.Dispose(); } catch (Exception) { }
            if (op.Conn != null) op.Conn.Shut();
            // Every exit releases the room, so the host can pair again at once.
            StopFiles();
        }

        /// <summary>
        /// Cancels any previous operation, with a goodbye, before installing the new one. The
        /// thread is a background thread, so it never keeps the process alive.
        /// </summary>
        static void Start(Action<Op> work) {
            CancelCurrent(true);
            var op = new Op(); lock (opLock) current = op;
            var th = new Thread(delegate() {
                try { work(op); } catch (Exception e) {
                    Note(e, "connect");
                    StopFiles();
                    // A failed attempt must not leave the room occupied either.
                    try { if (op.Conn != null) op.Conn.Shut(); } catch (Exception) { }
                    // An empty URI tells the Shell there is no proxy address any more.
                    op.Say("URI ");
                    // A specific refusal explains itself; anything else is "unreachable".
                    // No word that names a cause unless that cause is the one we saw.
                    op.Say(e is Refused ? "ERROR " + ((Refused)e).Why
                        : e is IOException || e is System.Net.Sockets.SocketException || e is AggregateException
                          || e is System.Net.WebSockets.WebSocketException ? "ERROR unreachable"
                        : "ERROR failed:" + e.GetType().Name);
                    // Three lines reach the Shell, for example "URI ", "ERROR unreachable", then
                    // the idle state.
                    op.Say(Idle());
                } finally {
                    // Release only if this attempt is still the current one. One that ended on its
                    // own also stops the file link a held session kept for its reconnect.
                    bool mine; lock (opLock) { mine = ReferenceEquals(current, op); if (mine) current = null; }
                    if (mine) StopFiles();
                }
            });
            th.IsBackground = true; th.Name = "helper-op"; th.Start();
        }
        /// <summary>
        /// For example, paired with a stored ticket gives "STATE idle ticket".
        /// </summary>
        static string Idle() { return cfg == null ? "STATE unpaired" : "STATE idle" + (ticket.Length > 0 ? " ticket" : ""); }

        // ---------- pairing ----------
        static void Pair(Op op, string link) {
            // An unparsable link yields null and is reported as bad-link without dialing.
            var c = DeviceConfig.Parse(link);
            if (c == null) { op.Say("ERROR bad-link"); op.Say(Idle()); return; }
            op.Say("STATE dialing 1");
            bool lan;
            DeviceDial.SslHolder h;
            try { h = DeviceDial.Open(c, out lan); }
            catch (Refused e) { op.Say("ERROR " + e.Why); op.Say(Idle()); return; }
            catch (Exception e) { Note(e, "pair dial"); op.Say("ERROR unreachable"); op.Say(Idle()); return; }
            op.Conn = h;
            // A cancel may have arrived while dialing; the fresh connection is closed rather than
            // used.
            if (op.Cancelled) { h.Shut(); return; }
            op.Say("STATE approval");
            // Pairing presents the link's code and this machine's name; the connection is shut in
            // every case because a session always dials anew.
            try { Tunnel.Pair(h.Stream, c.code, Environment.MachineName, c); }
            catch (Refused e) { h.Shut(); op.Say("ERROR " + e.Why); op.Say(Idle()); return; }
            finally { h.Shut(); }
            if (op.Cancelled) return;
            // Saved only when not cancelled. Any ticket belonged to the previous pairing and is
            // dropped.
            c.Save(); cfg = c; ticket = "";
            // The engine is opened here so that transfers are ready as soon as pairing succeeds.
            op.Say("NAME " + c.name); op.Say("PAIRED " + c.name); op.Say(Idle()); OpenFiles();
        }

        // ---------- connect ----------
        static void Session(Op op, string password) {
            // Pairing is a precondition; without it nothing is dialed.
            if (cfg == null) { op.Say("ERROR not-paired"); op.Say(Idle()); return; }
            // reconnectUntil is a Mono deadline in milliseconds, used only while reconnecting.
            bool reconnecting = false; long reconnectUntil = 0;
            while (!op.Cancelled) {
                DeviceDial.SslHolder h = null; bool lan = false; int tried = 1;
                // Strictly one connection at a time, per the ticket contract.
                while (h == null) {
                    // Doubles as the cancel check: a cancelled operation cannot print, so it
                    // stops.
                    if (!op.Say(reconnecting ? "STATE reconnecting" : "STATE dialing " + tried)) return;
                    try { h = DeviceDial.Open(cfg, out lan); }
                    catch (Refused e) { op.Say("URI "); op.Say("ERROR " + e.Why); op.Say(Idle()); return; }
                    catch (Exception e) {
                        if (tried == 1) Note(e, "dial");
                        // A first connect gives up after 12 attempts spaced 5 s apart. A reconnect
                        // stops once less than 5 s remain: with a deadline of 130000, a failure at
                        // 125000 gives up because 130000 >= 130000.
                        bool giveUp = reconnecting ? (Mono() + 5000 >= reconnectUntil) : (tried >= 12);
                        if (giveUp) { op.Say("URI "); ticket = ""; op.Say("ERROR unreachable"); op.Say(Idle()); return; }
                        if (!reconnecting) op.Say("STATE retry 5");
                        // Wait returns false when Stop is set, ending the sleep early.
                        if (!op.Wait(5000)) return;  // cancelled while waiting: stop now
                    }
                    tried++;
                }
                op.Conn = h;
                if (op.Cancelled) { h.Shut(); return; }
                // STUN is UDP media. Through a relay there is no local candidate list.
                op.Say("STUN " + (lan || cfg.stun.Length == 0 ? "NULL" : "stun://" + cfg.stun));
                Tunnel t = null;
                // A stored ticket is tried first. If it is refused, it is dropped and the device
                // redialed so that a password sign-in can follow on a fresh connection.
                if (ticket.Length > 0) {
                    try { t = Tunnel.Resume(h.Stream, ticket); }
                    catch (Refused) { t = null; ticket = ""; h.Shut(); if (op.Cancelled) break; h = DeviceDial.Open(cfg, out lan); op.Conn = h; }
                }
                if (t == null) {
                    // After a successful sign-in the password is gone, so a reconnect whose ticket
                    // is refused ends here with need-password.
                    if (string.IsNullOrEmpty(password)) { h.Shut(); op.Say("URI "); op.Say("ERROR need-password"); op.Say(Idle()); return; }
                    op.Say("STATE signing-in");
                    try {
                        string pw = password;
                        t = Tunnel.Login(h.Stream, me.Id, cfg.hostId, delegate() { return pw; });
                    } catch (Refused e) {
                        h.Shut(); op.Say("URI ");
                        // Only this refusal erases the pairing; any other refusal keeps it.
                        if (e.Why == "unknown-or-revoked-device") { DeviceConfig.Forget(); cfg = null; ticket = ""; }
                        op.Say("ERROR " + e.Why); op.Say(Idle()); return;
                    }
                    // Later passes of the loop rely on the ticket alone.
                    password = null;
                }
                op.T = t;
                if (op.Cancelled) { h.Shut(); return; }
                // Kept for reconnects and for the "ticket" flag in Idle.
                ticket = t.Ticket ?? "";
                op.Say("RIGHTS " + (t.Mouse ? 1 : 0) + " " + (t.Keyboard ? 1 : 0) + " " + (t.Gamepad ? 1 : 0));
                var done = new ManualResetEventSlim(); string why = null;
                // Ended records why the proxy stopped and releases the WaitAny below.
                var proxy = new ClientProxy(t); proxy.Ended = delegate(string w) { why = w; done.Set(); };
                op.Proxy = proxy;
                // Only an actual boolean true counts; a missing key or any other value prints 0.
                // Given mouse true and keyboard "true", the line is "RIGHTS 1 0 0 changed".
                proxy.Rights = delegate(Dictionary<string, object> f) {
                    op.Say("RIGHTS " + (object.Equals(f.ContainsKey("mouse") ? f["mouse"] : null, true) ? 1 : 0) + " "
                         + (object.Equals(f.ContainsKey("keyboard") ? f["keyboard"] : null, true) ? 1 : 0) + " "
                         + (object.Equals(f.ContainsKey("gamepad") ? f["gamepad"] : null, true) ? 1 : 0) + " changed");
                };
                proxy.Start();
                // Cancelled before the URI could be announced, so the proxy and connection are
                // closed here.
                if (!op.Say("URI " + proxy.Uri)) { proxy.Dispose(); h.Shut(); return; }
                StartFiles();
                // Blocks until the proxy ends or the operation is cancelled, whichever comes
                // first.
                WaitHandle.WaitAny(new WaitHandle[] { done.WaitHandle, op.Stop.WaitHandle });
                // On cancel, CancelCurrent has already closed the proxy and connection.
                if (op.Cancelled) return;
                proxy.Dispose(); h.Shut(); op.Proxy = null; op.T = null;
                op.Say("URI ");  // the page must know this URL is dead
                // A held session is ours to keep. Reconnect carrying the ticket.
                if (why == "connection-lost" && ticket.Length > 0 && t.ReconnectSeconds > 0) {
                    reconnecting = true; reconnectUntil = Mono() + t.ReconnectSeconds * 1000L;
                    // Never a second connection alongside the first, so dial again only
                    // after this one has gone.
                    continue;
                }
                // Any other ending releases files and clears the ticket before reporting the
                // reason, which defaults to connection-lost.
                StopFiles();
                ticket = ""; op.Say("ENDED " + (why ?? "connection-lost"));
                // A revoked device forgets its pairing, so the next Idle reports unpaired.
                if (why == "revoked") { DeviceConfig.Forget(); cfg = null; }
                op.Say(Idle());
                return;
            }
        }

        // ===================================================================
        // File transfer. The files travel through this program.
        // ===================================================================
        static readonly string testFilesDir = Environment.GetEnvironmentVariable("SILA_TEST_FILES_DIR");
        /// <summary>
        /// When set, the engine still opens but no file link is started.
        /// </summary>
        static readonly bool testNoLink = Environment.GetEnvironmentVariable("SILA_TEST_NO_FILE_LINK") == "1";
        /// <summary>
        /// The environment variable overrides the folder; otherwise it sits under local application
        /// data.
        /// </summary>
        static string FilesDir { get { return string.IsNullOrEmpty(testFilesDir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCStreamTransferSecure") : testFilesDir; } }
        // A folder in the user's own Downloads; an older "PC Stream" folder
        // there is kept if it exists.
        static string DefaultDestination() {
            // Under the user profile; an existing legacy folder wins over the new one.
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var legacy = Path.Combine(d, "PC Stream");
            return Directory.Exists(legacy) ? legacy : Path.Combine(d, "Sila");
        }
        static readonly object filesLock = new object();
        /// <summary>
        /// Created once and kept for the life of the process.
        /// </summary>
        static PcStreamTransfer.TransferEngine engine;
        /// <summary>
        /// Exists only while a session is active.
        /// </summary>
        static FileLink fileLink;
        /// <summary>
        /// Set by the STREAMING command; read by the rate limit.
        /// </summary>
        static volatile bool streaming;
        /// <summary>
        /// Starts true so that the first poll emits a list.
        /// </summary>
        static volatile bool filesDirty = true;

        /// <summary>
        /// Idempotent: the early return leaves the lock and the method, so the destination line and
        /// the polling thread are produced only once.
        /// </summary>
        static void OpenFiles() {
            lock (filesLock) {
                if (engine != null) return;
                Directory.CreateDirectory(FilesDir);
                var settingsPath = Path.Combine(FilesDir, "settings.txt");
                // The first line of the settings file is the destination; a missing file, an empty
                // line or a read error falls back to the default.
                try { var lines = File.Exists(settingsPath) ? File.ReadAllLines(settingsPath) : new string[0];
                      dest = lines.Length > 0 && lines[0].Length > 0 ? lines[0] : DefaultDestination(); }
                catch (Exception) { dest = DefaultDestination(); }
                engine = new PcStreamTransfer.TransferEngine(FilesDir, Environment.MachineName);
                // A transfer must not take the whole link from the picture, but
                // only while this device is actually sharing the screen.
                engine.LimitBytesPerSecond = delegate() { return streaming ? 5L * 1024 * 1024 : 0L; };
                engine.Changed += delegate() { filesDirty = true; };
                engine.IncomingOffer += delegate(PcStreamTransfer.Transfer t) { Say("FILEOFFER " + t.Id); filesDirty = true; };
            }
            Say("FILEDEST " + dest);
            // Polls every 400 ms. A list is sent when something changed or a transfer is running,
            // so progress keeps moving. The flag is cleared before the snapshot, so a change
            // during it triggers another.
            var pusher = new Thread(delegate() {
                while (true) {
                    Thread.Sleep(400);
                    try { if (filesDirty || AnyRunning()) { filesDirty = false; Snapshot(); } }
                    catch (Exception e) { Note(e, "files list"); }
                }
            });
            pusher.IsBackground = true; pusher.Name = "files-list"; pusher.Start();
        }

        /// <summary>
        /// Reads engine once into a local so a concurrent assignment cannot be seen as null midway.
        /// </summary>
        static bool AnyRunning() {
            var e = engine; return e != null && e.List().Any(delegate(PcStreamTransfer.Transfer t) { return t.State == PcStreamTransfer.TState.Running; });
        }

        // ---------- progress list, one line per transfer ----------
        // Escaping rules are the wire's: a tab is the separator, everything else
        // travels as-is so a root path or a name with a comma survives.
        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }
        /// <summary>
        /// One meter per transfer id, created the first time that transfer is listed.
        /// </summary>
        static readonly Dictionary<string, PcStreamTransfer.SpeedMeter> meters = new Dictionary<string, PcStreamTransfer.SpeedMeter>();

        /// <summary>
        /// The header says off without a link, connected when the engine is connected, and
        /// otherwise the link's own status. Incoming offers still waiting sort first;
        /// OrderByDescending keeps the original order among equals. The whole block, ending with
        /// FILESEND, is written under one lock so no other line can land inside it.
        /// </summary>
        static void Snapshot() {
            var e = engine; if (e == null) return;
            var fl = fileLink;
            var lines = new List<string> { "FILES " + (fl == null ? "off" : (e.Connected ? "connected" : fl.Status)) + " " + Clean(e.PeerName) };
            foreach (var t in e.List().OrderByDescending(delegate(PcStreamTransfer.Transfer x) { return x.State == PcStreamTransfer.TState.Waiting && !x.Outgoing; })) {
                // Capped so the shown count never exceeds the total.
                long shown = Math.Min(t.Shown, t.Total);
                double speed = 0;
                lock (meters) {
                    PcStreamTransfer.SpeedMeter m; if (!meters.TryGetValue(t.Id, out m)) meters[t.Id] = m = new PcStreamTransfer.SpeedMeter();
                    // Only running transfers get a rate; every other state resets its meter, so a
                    // resumed transfer starts from a fresh measurement.
                    if (t.State == PcStreamTransfer.TState.Running) speed = m.Rate(shown); else m.Reset();
                }
                lines.Add("FILE " + string.Join("\t", new[] { t.Id, t.State.ToString().ToLowerInvariant(),
                    t.Outgoing ? "1" : "0", shown.ToString(), t.Total.ToString(),
                    t.FileCount.ToString(), t.FilesOk.ToString(), t.FilesFailed.ToString(),
                    ((long)speed).ToString(), Clean(t.M.name), Clean(t.Outgoing ? e.PeerName : t.M.sender), Clean(t.Error),
                    Clean(t.Dest.Length > 0 ? t.Dest : dest) }));
            }
            lines.Add("FILESEND");
            lock (sayLock) { foreach (var l in lines) output.WriteLine(l); output.Flush(); }
        }

        /// <summary>
        /// Does nothing while unpaired, and at most one link exists at a time.
        /// </summary>
        static void StartFiles() {
            if (cfg == null) return;
            OpenFiles();
            if (testNoLink) return;
            lock (filesLock) {
                if (fileLink != null) return;
                fileLink = new FileLink(engine, cfg); fileLink.Start();
            }
            filesDirty = true;
        }
        /// <summary>
        /// Detached under the lock but stopped outside it, so a slow stop does not hold up other
        /// callers.
        /// </summary>
        static void StopFiles() { FileLink l; lock (filesLock) { l = fileLink; fileLink = null; } if (l != null) l.Stop(); filesDirty = true; }

        // one order per line from the Shell
        static void FileOrder(string what, string id) {
            // Orders arriving before the engine exists are dropped; unknown verbs do nothing but
            // still refresh the list.
            var e = engine; if (e == null) return;
            switch (what) {
                // The destination is created first so that accepting never targets a missing
                // folder.
                case "accept":  Directory.CreateDirectory(dest); e.Accept(id, dest); break;
                case "reject":  e.Reject(id, "The other device declined."); break;
                case "pause":   e.Pause(id); break;
                case "resume":  e.Resume(id); break;
                case "cancel":  e.Cancel(id); break;
                case "retry":   e.Retry(id); break;
                case "clear":   e.Forget(id); break;
                case "open":    OpenDone(e.List().FirstOrDefault(delegate(PcStreamTransfer.Transfer x) { return x.Id == id; })); break;
            }
            filesDirty = true;
        }
        /// <summary>
        /// One file opens through the shell, several open Explorer with the first one selected, and
        /// none produces a note.
        /// </summary>
        static void OpenDone(PcStreamTransfer.Transfer t) {
            if (t == null) return;
            var files = PcStreamTransfer.TransferEngine.LocalFiles(t);
            try {
                if (files.Count == 1) Process.Start(new ProcessStartInfo(files[0]) { UseShellExecute = true });
                else if (files.Count > 1) Process.Start("explorer.exe", "/select,\"" + files[0] + "\"");
                else Say("FILENOTE The file was moved or deleted.");
            } catch (Exception ex) { Say("FILENOTE " + Clean(ex.Message)); }
        }
        // The Shell resolved the selection and hands over real paths,
        // one per line, prefixed d_ or f_.
        static void SendPaths(string list) {
            // Without the engine, nothing is sent and the Shell is told to pair first.
            var e = engine;
            if (e == null) { Say("FILENOTE Add this computer first."); return; }
            var files = new List<string>(); var folders = new List<string>();
            foreach (var line in list.Split('\n')) {
                // A line needs a two-character prefix plus at least one character of path.
                // "f_C:\a.txt" becomes the file "C:\a.txt"; a leading 'd' makes it a folder.
                if (line.Length < 3) continue;
                bool folder = line[0] == 'd';
                (folder ? folders : files).Add(line.Substring(2).TrimEnd('\r'));
            }
            // Sending runs on its own lower-priority thread so the command loop keeps reading.
            var th = new Thread(delegate() { try { e.SendPaths(files, folders, null, null, ""); } catch (Exception ex) { Say("FILENOTE " + Clean(ex.Message)); } filesDirty = true; });
            th.IsBackground = true; th.Priority = ThreadPriority.BelowNormal; th.Name = "files-send"; th.Start();
        }
        /// <summary>
        /// 1 while a status question is running, 0 otherwise.
        /// </summary>
        static int statusBusy;
        // The Shell asks what to draw. Nothing is asked while a connection is
        // in progress, and only one question runs at a time.
        static void AskStatus() {
            // Unpaired, or an operation is in progress: nothing is asked.
            var c = cfg; if (c == null || current != null) return;
            // Exchange returns the previous value, so a 1 means another question is already
            // running.
            if (Interlocked.Exchange(ref statusBusy, 1) == 1) return;
            var th = new Thread(delegate() {
                // A null line means nothing is printed at all.
                try { var line = StatusOf(c); if (line != null) Say(line); }
                catch (Exception e) { Note(e, "status"); Say("PCSTATUS no-answer"); }
                finally { statusBusy = 0; } });
            th.IsBackground = true; th.Name = "pc-status"; th.Start();
        }
        /// <summary>
        /// For example, busy by "Ann" in "Game" gives "PCSTATUS busy", then the two names, all
        /// tab-separated.
        /// </summary>
        static string StatusLine(string kind, string by = "", string program = "") {
            return "PCSTATUS " + kind + "\t" + Clean(by ?? "").Replace("\t", " ") + "\t" + Clean(program ?? "").Replace("\t", " ");
        }
        /// <summary>
        /// The LAN address is tried first with a 1500 ms dial. Its status frame maps allowed false
        /// to not-now, busy to busy, and ready false to starting, with anything else counting as
        /// sharing. A failed LAN attempt falls through to the room when one is configured.
        /// </summary>
        static string StatusOf(DeviceConfig c) {
            bool hasRoom = c.room.Length > 0 && c.hosts.Count > 0;
            // Straight to the device on the same network.
            if (c.lan.Length > 0) {
                Stream plain = null;
                try {
                    plain = DeviceDial.Direct(c.lan, 1500);
                    var s = BcTls.Secure(plain, DeviceConfig.IdentityFile, c.hostId, "pcstream");
                    Frame.Write(s, new object(), Frame.Msg("hello", "v", 1, "mode", "status"));
                    var r = Frame.Read(s);
                    if (Frame.Str(r, "t") == "status") {
                        if (Equals(r.ContainsKey("allowed") ? r["allowed"] : null, false)) return StatusLine("not-now", "", "");
                        if (Equals(r.ContainsKey("busy") ? r["busy"] : null, true)) return StatusLine("busy", Frame.Str(r, "by"), Frame.Str(r, "program"));
                        return StatusLine(Equals(r.ContainsKey("ready") ? r["ready"] : null, false) ? "starting" : "sharing", "", Frame.Str(r, "program"));
                    }
                    // Anything but a status frame is an old peer.
                    string why = Frame.Str(r, "why");
                    // A slow answer prints nothing.
                    if (why == "slow") return null;
                    if (why == "unknown-or-revoked-device") return StatusLine("removed", "", "");
                    if (why == "outside-allowed-hours") return StatusLine("not-now", "", "");
                    return StatusLine("sharing", "", "");
                } catch (Exception) {
                    // With no room to ask, an unreachable LAN device counts as not sharing.
                    if (!hasRoom) return StatusLine("not-sharing", "", "");
                } finally { try { if (plain != null) plain.Close(); } catch (Exception) { } } }
            // Away from that network, only the room is left.
            if (!hasRoom) return StatusLine("no-answer", "", "");
            // A room answer younger than 20 s is reused.
            if (Mono() - roomAskedAt < 20000 && roomAnswer != null) return roomAnswer; // a busy device must not be banged on for repeated visits
            // The timestamp is taken before asking, and the default stays no-answer if no host
            // gives a definite reply.
            roomAskedAt = Mono(); var line = StatusLine("no-answer", "", "");
            // Hosts are tried in order, and the first definite answer wins.
            foreach (var host in c.hosts) {
                var has = RoomHasPc("wss://" + host + "/ws/" + c.room);
                if (has != null) { line = StatusLine(has.Value ? "sharing" : "not-sharing", "", ""); break; }
            }
            return roomAnswer = line;
        }
        /// <summary>
        /// Together with the null answer, these starting values mean the first call always asks the
        /// room.
        /// </summary>
        static long roomAskedAt = -100000; static string roomAnswer = null;
        // Listens without speaking: it is another listener, not the device. true when
        // the room lists a producer.
        static bool? RoomHasPc(string uri) {
            using (var ws = new System.Net.WebSockets.ClientWebSocket()) {
                try {
                    if (!ws.ConnectAsync(new Uri(AppVersion.Tag(uri)), System.Threading.CancellationToken.None).Wait(6000)) return null;
                    if (ws.State != System.Net.WebSockets.WebSocketState.Open) return null;
                    foreach (var m in new[] { "{\"type\":\"setPeerStatus\",\"roles\":[\"listener\"],\"meta\":null}", "{\"type\":\"list\"}" })
                        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(m)), System.Net.WebSockets.WebSocketMessageType.Text, true, System.Threading.CancellationToken.None).Wait(3000);
                    var buf = new byte[65536]; int until = Environment.TickCount + 5000;
                    // Comparing a difference rather than the raw values keeps working when
                    // TickCount wraps.
                    while (Environment.TickCount - until < 0) {
                        var t = ws.ReceiveAsync(new ArraySegment<byte>(buf), System.Threading.CancellationToken.None);
                        // Waits only for the time that remains, and at least 1 ms.
                        if (!t.Wait(Math.Max(1, until - Environment.TickCount))) return null;
                        if (t.Result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) return null;
                        var msg = Sec.Json.DeserializeObject(Encoding.UTF8.GetString(buf, 0, t.Result.Count)) as Dictionary<string, object>;
                        // An update notice is passed on and counts as no answer.
                        if (AppVersion.IsUpdate(msg)) { AppVersion.Need(msg); return null; }
                        if (msg != null && Frame.Str(msg, "type") == "list") {
                            var p = msg.ContainsKey("producers") ? msg["producers"] as object[] : null;
                            return p != null && p.Length > 0;
                        }
                    }
                    return null;
                } catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Invalid Base64 yields an empty string, which callers treat as absent.
        /// </summary>
        static string FromBase64(string s) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch (FormatException) { return ""; } }

        /// <summary>
        /// Parses the arguments, opens the streams, loads identity and pairing, and then serves
        /// commands until standard input closes.
        /// </summary>
        [STAThread]
        static int Main(string[] args) {
            // The version tag sent along with each room address.
            AppVersion.Name = "pc-0J.66";
            // --parent lets C# exit if the WPF Shell has gone.
            int parent = 0;
            // Takes the value following --parent as the Shell's process id; 0 means no watcher.
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--parent") int.TryParse(args[i + 1], out parent);
            // --forget removes this device's identity and pairing, for reinstalls
            // and for getting a clean end-to-end run.
            foreach (var a in args) if (a == "--forget") { DeviceConfig.Forget(); return 0; }
            // UTF-8 without a byte-order mark and "\n" line endings, so the first line carries no
            // stray prefix.
            output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { NewLine = "\n" };
            input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // A crash must not be silent: that is how a whole device ends up
            // unreachable with nobody knowing why.
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e) {
                var ex = e.ExceptionObject as Exception; if (ex != null) Note(ex, "crash");
                try { Say("CRASH " + (ex != null ? ex.GetType().Name : "?")); } catch (Exception) { }
            };
            if (parent > 0) {
                var watcher = new Thread(delegate() {
                    // A process that is already gone throws ArgumentException, which leads
                    // straight to exit.
                    try { using (var p = Process.GetProcessById(parent)) { p.WaitForExit(); } } catch (ArgumentException) { }
                    CancelCurrent(true); Environment.Exit(0);
                });
                watcher.IsBackground = true; watcher.Start();
            }

            try {
                me = Identity.LoadOrCreate(DeviceConfig.IdentityFile);
                cfg = DeviceConfig.Load();
            } catch (Exception e) {
                Note(e, "identity");
                // Exit code 2 tells the parent that identity or pairing could not load.
                Say("CRASH identity-" + e.GetType().Name); return 2;
            }
            if (cfg != null) { Say("NAME " + cfg.name); try { OpenFiles(); } catch (Exception e) { Note(e, "files"); } }
            Say(Idle());
            string line;
            while ((line = input.ReadLine()) != null) {
                // "FILE accept abc" splits into the command FILE and the rest "accept abc".
                int sp = line.IndexOf(' '); string cmd = sp < 0 ? line : line.Substring(0, sp); string rest = sp < 0 ? "" : line.Substring(sp + 1);
                try {
                    switch (cmd) {
                        // The link is copied into a local for the delegate to capture.
                        case "PAIR":       { var link = rest; Start(delegate(Op op) { Pair(op, link); }); break; }
                        // The password arrives Base64-encoded on the line.
                        case "CONNECT":    { var pw = FromBase64(rest); Start(delegate(Op op) { Session(op, pw); }); break; }
                        // Unlike CANCEL, this also drops the ticket, so the next connect cannot
                        // resume.
                        case "DISCONNECT": CancelCurrent(true); ticket = ""; Say("URI "); Say(Idle()); break;
                        case "CANCEL":     CancelCurrent(true); Say("URI "); Say(Idle()); break;
                        case "FORGET":     CancelCurrent(true); DeviceConfig.Forget(); cfg = null; ticket = ""; Say("URI "); Say(Idle()); break;
                        case "QUIT":       CancelCurrent(true); Say("QUIT"); return 0;
                        // File transfer.
                        case "FILE": {
                            // The rest must be a verb and an id, as in "pause abc".
                            var a = rest.Split(new[] { ' ' }, 2); if (a.Length != 2) break;
                            FileOrder(a[0], a[1]); break;
                        }
                        case "SEND": SendPaths(FromBase64(rest)); break;
                        case "DEST": { var d = FromBase64(rest); if (d.Length > 0) { dest = d;
                            // The settings file holds the destination on its first line; failing
                            // to save still applies the destination for this run.
                            try { Directory.CreateDirectory(FilesDir); File.WriteAllLines(Path.Combine(FilesDir, "settings.txt"), new[] { dest, "0", "" }); } catch (Exception) { }
                            Say("FILEDEST " + dest); filesDirty = true; } break; }
                        case "STREAMING": streaming = rest == "1"; break;
                        case "STATUS": AskStatus(); break;
                    }
                } catch (Exception e) { Note(e, "order " + cmd); Say("FILENOTE " + Clean(e.Message)); }
            }
            // End of input means the Shell is gone; the current operation is closed with a
            // goodbye.
            CancelCurrent(true);
            return 0;
        }
    }
}
