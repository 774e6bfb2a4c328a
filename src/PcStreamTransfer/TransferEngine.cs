/*
 * Moves files between two devices over one stream that carries two kinds of frame: JSON control
 * messages (kind 1) and binary chunk frames. Send and receive progress is kept in JSON state files
 * and append-only journals, so an interrupted transfer can continue. RunConnection owns the read
 * loop, passing JSON to OnJson and chunks to OnChunk. Each send runs on its own thread
 * (StartOutgoing, RunOutgoing, SendOne): it waits for the peer's accept, then streams chunks and
 * an end hash per file, while OnStart, OnChunk and OnEnd write, check and finally move each
 * received file. The transfer table is guarded by listLock, each transfer's open files by a lock
 * on the transfer, and stream writes by the connection's W lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PcStreamTransfer
{
    // Sends and receives files over one authenticated stream. Everything that touches
    // the transfer table goes through one lock; bytes never do. Resume state lives on disk.
    public sealed class TransferEngine
    {
        /// <summary>
        /// Raised through Notify after any change to the table or a transfer's state; Notify
        /// swallows whatever a handler throws, so a failing handler cannot break a send or the read
        /// loop.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// Raised by OnOffer on the connection's reading thread for each offer that passed the
        /// checks, so a handler that blocks also stalls all reading from the stream.
        /// </summary>
        public event Action<Transfer> IncomingOffer;

        /// <summary>
        /// Sent to the peer in the hello message as cable 1 or 0; CableLink holds what the peer
        /// reported instead.
        /// </summary>
        public volatile bool ViaCable;

        /// <summary>
        /// Each folder holds one id.json state file and one id.done journal per transfer; recvDir
        /// also holds an id folder of per-file chunk hash sidecars.
        /// </summary>
        readonly string sendDir, recvDir;
        readonly string deviceName;
        readonly object listLock = new object();
        /// <summary>
        /// Replaced by RunConnectionInner under connLock but read without it elsewhere, so callers
        /// copy it into a local first and check Dead before using it.
        /// </summary>
        Conn conn;
        readonly object connLock = new object();
        readonly Dictionary<string, Transfer> transfers = new Dictionary<string, Transfer>();
        /// <summary>
        /// Whole-file verification jobs queued by OnEnd, run one at a time and in arrival order by
        /// the verify thread.
        /// </summary>
        readonly BlockingCollection<Action> verifyQueue = new BlockingCollection<Action>();
        /// <summary>
        /// Count of queued or running verify jobs; SendAccept waits for it to reach zero before
        /// reading the receive journal.
        /// </summary>
        int verifying;

        /// <summary>
        /// Free bytes on the drive that holds a path; replaceable, and used by Accept, SendAccept
        /// and OnChunk's periodic check.
        /// </summary>
        public Func<string, long> FreeSpace = p => new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(p))).AvailableFreeSpace;
        /// <summary>
        /// Send rate cap in bytes per second, read by Throttle for every slice written; zero or
        /// less means no cap.
        /// </summary>
        public Func<long> LimitBytesPerSecond = () => 0;
        /// <summary>
        /// When zero or more, SendOne flips the first byte of the chunk covering this file offset
        /// after hashing it, then resets this to -1, so exactly one chunk fails the receiver's
        /// check.
        /// </summary>
        public long TestCorruptAtOffset = -1;

        // How long an acceptance stays good for a resumed offer.
        public const int AcceptValidDays = 7;

        // One connection runs at a time.
        readonly SemaphoreSlim connGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// While set, the read loop stops reading and the pinger sends nothing.
        /// </summary>
        public volatile bool TestFreeze;
        /// <summary>
        /// When positive, SendOne kills the connection once a transfer's ChunkBytesSent reaches it,
        /// then clears it to zero.
        /// </summary>
        public long TestDropAfterChunkBytes;
        // Keepalive interval, and the silence after which a version 2 peer's link counts as dead.
        public int PingEveryMs = 5000, SilenceMs = 30000;

        // Asked before serving a download when the device's rules require it; no by default.
        public Func<string, string, bool> ApprovePull = (n, s) => false;

        // The folder last listed for the other device.
        public volatile string LastBrowse = "";

        // Another device's rules, looked up as each request arrives, never a copy taken at connect.
        public Func<string, PcStreamSecure.Device> PeerPolicy;

        // What happened and who to, for the report. Metadata only.
        public Action<string, string, string> Record = (ev, device, detail) => { };

        /// <summary>
        /// Creates the send and recv folders, starts the single verify thread, and loads saved
        /// transfers, all before the engine is used.
        /// </summary>
        public TransferEngine(string dataDir, string deviceName)
        {
            this.deviceName = deviceName;
            sendDir = Path.Combine(dataDir, "send");
            recvDir = Path.Combine(dataDir, "recv");
            Directory.CreateDirectory(sendDir);
            Directory.CreateDirectory(recvDir);

            // GetConsumingEnumerable blocks while the queue is empty, and a job that throws is
            // swallowed so later jobs still run.
            var th = new Thread(() =>
                {
                    foreach (var job in verifyQueue.GetConsumingEnumerable())
                    {
                        try { job(); } catch { }
                    }
                }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "verify" };
            th.Start();

            // Runs after both folders exist, so Directory.GetFiles in LoadState always has a
            // folder to read.
            LoadState();
        }

        public List<Transfer> List()
        {
            // Returns a copy, so callers can iterate it without holding listLock while other
            // threads add or remove transfers.
            lock (listLock) return transfers.Values.ToList();
        }

        public Transfer Find(string id)
        {
            // Null for an unknown id, including the empty string Str returns for a missing key.
            lock (listLock) return transfers.TryGetValue(id, out var t) ? t : null;
        }

        void Add(Transfer t)
        {
            // A transfer with the same Id replaces the earlier one.
            lock (listLock) transfers[t.Id] = t;
            Notify();
        }

        void Notify()
        {
            // The delegate is copied first, so a handler removed on another thread between the
            // check and the call cannot turn into a null call.
            var h = Changed;
            if (h != null) { try { h(); } catch { } }
        }

        // \\?\ so a deep path under a long username never dies at 260.
        public static string L(string p)
        {
            // Resolved to a full path first, because the \\?\ prefix turns off the usual
            // normalisation of relative and dotted segments.
            p = System.IO.Path.GetFullPath(p);
            // Other systems have no such prefix: the full path as it is.
            if (System.IO.Path.DirectorySeparatorChar != '\\') return p;
            // A local path such as C:\a\b becomes \\?\C:\a\b.
            if (!p.StartsWith("\\\\")) return "\\\\?\\" + p;
            // A UNC path such as \\host\share\x becomes \\?\UNC\host\share\x; a path that already
            // starts with \\?\ is returned unchanged.
            if (!p.StartsWith("\\\\?\\")) return "\\\\?\\UNC\\" + p.Substring(2);
            return p;
        }

        // Joins a relative path under dest and proves the result is still under dest.
        static string SafeFinal(string dest, string rel, bool create)
        {
            // The relative path must pass the manifest path rule before anything on disk is
            // touched.
            if (ManifestRules.CheckPath(rel) != null) throw new IOException("unsafe path");
            string root = System.IO.Path.GetFullPath(dest).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            // Manifest paths separate parts with '/'; every part but the last is a folder, walked
            // one at a time from root.
            string[] parts = rel.Split('/');
            string cur = root;
            // Each intermediate folder is checked in turn: an existing reparse point throws, an
            // existing file of that name throws, and a missing folder is created only when create
            // is true. For example rel a/b/c.txt checks dest\a and then dest\a\b before joining
            // c.txt.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                cur = cur + System.IO.Path.DirectorySeparatorChar + parts[i];
                if (System.IO.Directory.Exists(L(cur)))
                {
                    if ((File.GetAttributes(L(cur)) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("the destination contains a link: " + parts[i]);
                }
                else if (System.IO.File.Exists(L(cur)))
                    throw new IOException("a file is in the way: " + parts[i]);
                else if (create)
                    System.IO.Directory.CreateDirectory(L(cur));
            }
            // Built with plain concatenation, so the path is still in its short form; callers wrap
            // it with L before touching the disk.
            string final = cur + System.IO.Path.DirectorySeparatorChar + parts[parts.Length - 1];
            // The full final path must begin with root plus a separator, compared
            // case-insensitively, so a result equal to root or outside it is refused.
            if (!System.IO.Path.GetFullPath(final).StartsWith(root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("unsafe path");
            return final;
        }

        // Mark of the web, the same block Windows puts on a file it downloaded.
        public static bool MarkFromOutside(string final)
        {
            try
            {
                // Zone 3 in the Zone.Identifier stream. Returns false rather than throwing where
                // that stream cannot be written, or where the file system has no such streams.
                if (System.IO.Path.DirectorySeparatorChar != '\\') return false;
                // The stream name is appended to the long-path form of the file; FileMode.Create
                // replaces any mark already there.
                using (var s = new FileStream(L(final) + ":Zone.Identifier",
                        FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var b = Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                    s.Write(b, 0, b.Length);
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                    || ex is NotSupportedException || ex is ArgumentException) { return false; }
        }

        // The files a transfer has on this machine that still exist, at most 1000.
        public static List<string> LocalFiles(Transfer t)
        {
            var paths = new List<string>();
            // Stops at 1000 paths found, not 1000 files checked; missing files are skipped and the
            // loop continues.
            for (int i = 0; i < t.M.files.Count && paths.Count < 1000; i++)
            {
                string p = null;
                // A send reports its recorded source path. A receive uses the path recorded when
                // the file was verified, or else the path it would have under Dest, worked out
                // without creating folders; an empty Dest or an unsafe path gives none.
                if (t.Outgoing)
                { if (t.Sources != null && i < t.Sources.Length) p = t.Sources[i]; }
                else
                {
                    if (!t.Finals.TryGetValue(i, out p))
                    { try { p = t.Dest.Length > 0 ? SafeFinal(t.Dest, t.M.files[i].p, false) : null; } catch (IOException) { p = null; } }
                }
                if (p != null && System.IO.File.Exists(L(p))) paths.Add(p);
            }
            return paths;
        }

        // Never overwrite: "name (1).ext".
        static string Unique(string path)
        {
            // Returns path unchanged when neither a file nor a folder holds it; otherwise it tries
            // "name (1).ext", "name (2).ext" and so on with no upper bound. For example, with
            // report.pdf and report (1).pdf present it returns report (2).pdf.
            if (!File.Exists(L(path)) && !Directory.Exists(L(path))) return path;
            string dir = System.IO.Path.GetDirectoryName(path);
            string stem = System.IO.Path.GetFileNameWithoutExtension(path);
            string ext = System.IO.Path.GetExtension(path);
            for (int n = 1; ; n++)
            {
                string p = dir + System.IO.Path.DirectorySeparatorChar + stem + " (" + n + ")" + ext;
                if (!File.Exists(L(p)) && !Directory.Exists(L(p))) return p;
            }
        }

        /// <summary>
        /// Per-transfer file names: id.json holds the state, id.done the journal of finished file
        /// indexes, and recvDir/id/i.h the chunk hashes for file i.
        /// </summary>
        string SendFile(string id) { return Path.Combine(sendDir, id + ".json"); }
        string SendJournal(string id) { return Path.Combine(sendDir, id + ".done"); }
        string RecvFile(string id) { return Path.Combine(recvDir, id + ".json"); }
        string RecvJournal(string id) { return Path.Combine(recvDir, id + ".done"); }
        string SideFile(string id, int i) { return Path.Combine(recvDir, id, i + ".h"); }

        static void WriteAtomic(string path, string text)
        {
            // The whole text goes to path.tmp first and is then swapped in with File.Replace, or
            // moved when path is new, so a failure while writing leaves only the .tmp file
            // half-written.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        /// <summary>
        /// One index per line; lines that do not parse as integers are skipped and duplicates
        /// collapse into the set. A missing journal gives an empty set.
        /// </summary>
        static HashSet<int> Journal(string path)
        {
            var b = new HashSet<int>();
            if (File.Exists(path))
                foreach (var l in File.ReadAllLines(path))
                {
                    int n; if (int.TryParse(l, out n)) b.Add(n);
                }
            return b;
        }

        /// <summary>
        /// Every saved send and receive comes back as Interrupted, with its done files from the
        /// journal; a state file that fails to parse, or whose manifest fails the check, is skipped
        /// without a message.
        /// </summary>
        void LoadState()
        {
            foreach (var file in Directory.GetFiles(sendDir, "*.json"))
            {
                try
                {
                    var s = Wire.Json.Deserialize<SendState>(File.ReadAllText(file));
                    if (ManifestRules.Check(s.m) != null) continue;
                    var t = new Transfer { Id = s.m.id, Outgoing = true, M = s.m, Sources = s.sources };
                    t.State = TState.Interrupted;
                    t.DoneFiles = Journal(SendJournal(s.m.id));
                    t.TargetDevice = s.target ?? "";
                    t.Pulled = s.pulled;
                    // A first estimate from whole journalled files only; RunOutgoing or SendAccept
                    // recompute it when the transfer runs again. A journal index outside the
                    // manifest throws here, and that whole state file is skipped.
                    t.DoneBytes = t.DoneFiles.Sum(i => s.m.files[i].s);
                    t.FilesOk = t.DoneFiles.Count;
                    lock (listLock) transfers[t.Id] = t;
                }
                catch { }
            }
            foreach (var file in Directory.GetFiles(recvDir, "*.json"))
            {
                try
                {
                    var s = Wire.Json.Deserialize<RecvState>(File.ReadAllText(file));
                    if (ManifestRules.Check(s.m) != null) continue;
                    // Receive state keeps Dest, which OnOffer needs to recognise a repeated offer
                    // as a resume.
                    var t = new Transfer { Id = s.m.id, M = s.m, Dest = s.dest };
                    t.State = TState.Interrupted;
                    t.DoneFiles = Journal(RecvJournal(s.m.id));
                    t.DoneBytes = t.DoneFiles.Sum(i => s.m.files[i].s);
                    t.FilesOk = t.DoneFiles.Count;
                    lock (listLock) transfers[t.Id] = t;
                }
                catch { }
            }
        }

        /// <summary>
        /// conn is copied once, so a concurrent replacement cannot change it between the null check
        /// and the Dead check.
        /// </summary>
        public bool Connected { get { var c = conn; return c != null && !c.Dead; } }
        public string PeerName { get { var c = conn; return c != null ? c.PeerName : ""; } }

        // Runs on the connection's thread; returns when the stream dies.
        public void RunConnection(System.IO.Stream authenticated, string deviceId = "", Action<int> setTimeouts = null)
        {
            // The new Conn is built before the wait but becomes conn only after any older loop has
            // ended and released connGate, so only one read loop runs at a time.
            var c = new Conn(authenticated) { DeviceId = deviceId, SetTimeouts = setTimeouts };
            // A newer connection replaces the old one: close it so its reader lets go of the gate.
            lock (connLock) { if (conn != null) conn.Kill(); }

            connGate.Wait();
            // The gate is released in finally, so a loop that throws still lets the next
            // connection in.
            try { RunConnectionInner(c); } finally { connGate.Release(); }
        }

        void RunConnectionInner(Conn c)
        {
            // Published under connLock, so a later RunConnection kills this connection and not an
            // older one.
            lock (connLock) conn = c;

            // Hello goes first with this device's name, protocol version 2 and the cable flag. If
            // this write fails the method returns before the pinger starts or any resume begins.
            try { c.Json(new Dictionary<string, object> { { "t", "hello" }, { "name", deviceName }, { "v", 2 }, { "cable", ViaCable ? 1 : 0 } }); }
            catch (ConnectionLost) { return; }
            Notify();

            // Keepalive for peers that speak version 2.
            var pinger = new Thread(() =>
            {
                // Pings every PingEveryMs, but only once the peer's hello said version 2 or later;
                // the thread ends when the connection dies or a ping write fails.
                while (!c.Dead)
                {
                    Thread.Sleep(PingEveryMs);
                    if (c.Dead || c.PeerVersion < 2 || TestFreeze) continue;
                    try { c.Json(new Dictionary<string, object> { { "t", "ping" } }); }
                    catch (ConnectionLost) { break; }
                }
            }) { IsBackground = true, Name = "ping" };
            pinger.Start();

            // Outgoing offers that were still running when the link dropped resume on their own,
            // but only when the same machine is back.
            foreach (var t in List())
            {
                // Only outgoing transfers left Interrupted are restarted. One with a recorded
                // target restarts only when this connection's device id matches it through
                // SameHex; one with no target restarts on any connection.
                if (!t.Outgoing || t.State != TState.Interrupted) continue;
                if (t.TargetDevice.Length > 0 && !PcStreamSecure.Sec.SameHex(t.TargetDevice, c.DeviceId)) continue;
                if (t.Pulled)
                {
                    // Pull resume: the asker re-pulls and we re-serve, but only while the
                    // sharer still allows downloading and still shares every file's folder.
                    // Otherwise it is over.
                    var rules = Rules(c);
                    // A pull the current rules no longer allow is cancelled and its send state
                    // deleted, so it will not come back after a restart either.
                    if (rules == null || !rules.download || t.Sources.Any(p => PathRules.Refuse(rules, p) != null)) { t.State = TState.Cancelled; t.Error = "No longer allowed."; DeleteSendState(t); continue; }
                }
                // Resumes counts continuations for the report; StartOutgoing returns at once if a
                // worker thread is already running for the transfer.
                t.Resumes++;
                StartOutgoing(t, c);
            }

            // One buffer reused for every chunk: a 60-byte header (16-byte id, 4-byte index,
            // 8-byte offset, 32-byte SHA-256) followed by up to Wire.MaxChunk data bytes. OnChunk
            // uses it before the next frame is read into the same buffer.
            var pay = new byte[60 + Wire.MaxChunk];
            try
            {
                while (true)
                {
                    while (TestFreeze && !c.Dead) Thread.Sleep(50);
                    // Each frame starts with a kind byte and a body length; kind 1 is a UTF-8 JSON
                    // object, and any other kind is read as a chunk frame.
                    byte kind; int bodyLen; Wire.ReadHeader(c.S, out kind, out bodyLen);
                    if (kind == 1)
                    {
                        var jb = new byte[bodyLen];
                        Wire.ReadExact(c.S, jb, 0, bodyLen);
                        // OnJson runs on this thread, so no further frame is read until it
                        // returns.
                        OnJson(c, Wire.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(jb)));
                    }
                    else
                    {
                        // The chunk header is read first, so the transfer id is known before any
                        // data arrives.
                        Wire.ReadExact(c.S, pay, 0, 60);
                        // Live progress only for a transfer this side receives.
                        var live = Find(Wire.Hex(pay.Take(16).ToArray()));
                        if (live != null && live.Outgoing) live = null;
                        try
                        {
                            // Data is read in Slice pieces so LiveBytes can show progress inside a
                            // large chunk. It is zeroed before OnChunk adds the whole chunk to
                            // DoneBytes, so no byte is counted twice, and zeroed again in finally
                            // when reading or OnChunk throws.
                            for (int off = 60; off < bodyLen; off += Slice)
                            {
                                int part = Math.Min(Slice, bodyLen - off);
                                Wire.ReadExact(c.S, pay, off, part);
                                if (live != null) Interlocked.Add(ref live.LiveBytes, part);
                            }
                            if (live != null) Interlocked.Exchange(ref live.LiveBytes, 0);
                            OnChunk(c, pay, bodyLen);
                        }
                        finally
                        {
                            if (live != null) Interlocked.Exchange(ref live.LiveBytes, 0);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is ProtocolError || ex is ConnectionLost || ex is ArgumentException || ex is InvalidOperationException) { }
            finally
            {
                // On any exit the stream is closed, and every transfer's Answer is set so a sender
                // still waiting for accept wakes and sees the dead link. Every open part file is
                // flushed and closed. Running or Paused transfers are logged and become
                // Interrupted, as do outgoing ones still Waiting; incoming offers that were
                // Waiting keep their state.
                c.Kill();
                // Only a connection whose peer claimed a cable clears CableLink.
                if (c.SaidCable) CableLink = false;
                foreach (var t in List())
                {
                    t.Answer.Set(); ClosePart(t, false);
                    if (t.State == TState.Running || t.State == TState.Paused)
                        Record("files-interrupted", c.DeviceId, (t.Outgoing ? "sending" : "receiving") + ", " + Interlocked.Read(ref t.DoneBytes) + " of " + t.Total + " bytes done");
                    if (t.State == TState.Running || t.State == TState.Paused || (t.State == TState.Waiting && t.Outgoing)) t.State = TState.Interrupted;
                }
                Notify();
            }
        }

        /// <summary>
        /// Takes the transfer's lock, the same lock OnChunk writes under, so a chunk is never
        /// written to a stream being closed. Flush(true) pushes the part file to disk before it
        /// closes, close errors are swallowed, and Cur becomes -1 so a later chunk or end for that
        /// file no longer matches.
        /// </summary>
        void ClosePart(Transfer t, bool truncateToPos)
        {
            lock (t)
            {
                if (t.Part != null)
                {
                    try { t.Part.Flush(true); t.Part.Close(); } catch { }
                    t.Part = null;
                }
                if (t.Side != null) { try { t.Side.Close(); } catch { } t.Side = null; }
                t.Cur = -1;
            }
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            // A missing key or a null value gives an empty string, never null.
            object o; if (!d.TryGetValue(k, out o) || o == null) return "";
            return o.ToString();
        }
        /// <summary>
        /// Throws when the key is missing or its value is not a number.
        /// </summary>
        static long Num(Dictionary<string, object> d, string k) { return Convert.ToInt64(d[k]); }

        // The rules in force for this device, looked up fresh each time.
        PcStreamSecure.Device Rules(Conn c)
        {
            // Null when no lookup is set or the lookup gives no rules; every caller here treats
            // null as a refusal.
            return PeerPolicy != null ? PeerPolicy(c.DeviceId) : null;
        }

        // Answer a browse: one level, names only, nothing entered.
        void Answer(Conn c, Dictionary<string, object> d)
        {
            // The reply echoes req and path so the asker can match it to its request.
            var resp = new Dictionary<string, object>
                { { "t", "listing" }, { "req", Str(d, "req") }, { "path", Str(d, "path") } };
            try
            {
                var rules = Rules(c);
                if (rules == null || !rules.browse)
                { resp["denied"] = true; Record("denied-action", c.DeviceId, "browse: " + Str(d, "path")); }
                else
                {
                    var items = new List<object>();
                    string path = Str(d, "path");
                    // An empty path lists each configured root that exists and is not refused, as
                    // a folder entry whose name and path are both the full root.
                    if (path.Length == 0)
                    {
                        foreach (var r in rules.roots)
                            if (Directory.Exists(r) && PathRules.Refuse(rules, r) == null)
                                items.Add(new Dictionary<string, object>
                                    { { "n", r }, { "p", r }, { "d", true }, { "s", 0L } });
                    }
                    else
                    {
                        // A refused folder is logged with the rule's reason, but the throw lands
                        // in the catch below, so the asker gets only the generic cannot-be-opened
                        // message.
                        string refusedHere = PathRules.Refuse(rules, path);
                        if (refusedHere != null) { Record("denied-action", c.DeviceId, "browse " + refusedHere + ": " + path); throw new IOException("This folder cannot be shared."); }
                        string norm = System.IO.Path.GetFullPath(path);
                        // Entries are listed through the long-path form and the prefix is stripped
                        // again, so the rules and the reply see plain paths.
                        foreach (var e in Directory.EnumerateFileSystemEntries(L(norm)))
                        {
                            string ep = e.StartsWith("\\\\?\\") ? e.Substring(4) : e;
                            // At 20000 entries the listing stops and the reply is flagged
                            // truncated.
                            if (items.Count >= 20000) { resp["truncated"] = true; break; }
                            try
                            {
                                // Each entry is checked against the rules on its own, so a refused
                                // file or subfolder is left out; an entry whose attributes or size
                                // cannot be read is skipped too.
                                if (PathRules.Refuse(rules, ep) != null) continue;
                                bool isDir = (File.GetAttributes(e) & FileAttributes.Directory) != 0;
                                items.Add(new Dictionary<string, object>
                                {
                                    { "n", System.IO.Path.GetFileName(ep) },
                                    { "p", ep },
                                    { "d", isDir },
                                    { "s", isDir ? 0L : new System.IO.FileInfo(e).Length },
                                });
                            }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                        }
                        LastBrowse = norm;
                        Record("files-browsed", c.DeviceId, norm);
                    }
                    resp["items"] = items;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                  || ex is ArgumentException || ex is NotSupportedException)
            { resp["err"] = "This folder cannot be opened."; }
            // A lost link only drops the reply; Notify still runs because LastBrowse may have
            // changed.
            try { c.Json(resp); } catch (ConnectionLost) { }
            Notify();
        }

        // Serve a download request. The asker names what to take; the rules in force make
        // the offer; "pull" tells the receive screen why the offer came.
        void Pull(Conn c, Dictionary<string, object> d)
        {
            // Every answer carries req back, so the asker can match denial, error or transfer id
            // to its request.
            string req = Str(d, "req");
            try
            {
                var rules = Rules(c);
                if (rules == null || !rules.download)
                {
                    Record("denied-action", c.DeviceId, "download");
                    c.Json(new Dictionary<string, object> { { "t", "pulled" }, { "req", req }, { "denied", true } });
                    return;
                }
                var files = new List<string>();
                var folders = new List<string>();
                object po;
                d.TryGetValue("paths", out po);
                int withheld = 0;
                // A missing or non-list paths value counts as an empty list. Each item is either
                // refused by the rules or resolved to a full path and sorted into files or folders
                // by its attributes; a path that does not exist throws from GetAttributes, and the
                // whole request gets the read-error answer.
                foreach (var o in (po as System.Collections.IEnumerable) ?? new object[0])
                {
                    // A rule that covers the item refuses it.
                    string refused = PathRules.Refuse(rules, o.ToString());
                    if (refused != null) { withheld++; Record("denied-action", c.DeviceId, "download " + refused + ": " + o); continue; }
                    string p = System.IO.Path.GetFullPath(o.ToString());
                    if ((File.GetAttributes(L(p)) & FileAttributes.Directory) != 0) folders.Add(p);
                    else files.Add(p);
                }
                // With nothing left the answer is a denial, the same as when download is off.
                if (files.Count + folders.Count == 0)
                {
                    c.Json(new Dictionary<string, object> { { "t", "pulled" }, { "req", req }, { "denied", true } });
                    return;
                }

                // The sharing PC may require a prompt per download.
                if (rules.AskEach())
                {
                    // Runs on a pool thread with the device's rules name and a summary giving the
                    // count and the first item; false, the default, denies the request.
                    if (!ApprovePull(rules.name, (files.Count + folders.Count) + " item(s), first: " + (files.Count > 0 ? files[0] : folders[0])))
                    { Record("denied-action", c.DeviceId, "download not approved"); c.Json(new Dictionary<string, object> { { "t", "pulled" }, { "req", req }, { "denied", true } }); return; }
                }
                Record("files-requested", c.DeviceId, (files.Count + folders.Count) + " item(s), first: " + (files.Count > 0 ? files[0] : folders[0]));
                string deviceId = c.DeviceId;
                // The allow callback looks the rules up again for every file SendPaths walks, so
                // anything refused by then is skipped instead of sent. The asking device becomes
                // the target, so only that device resumes this send.
                var t = SendPaths(files, folders, req, p => {
                    var r2 = PeerPolicy != null ? PeerPolicy(deviceId) : null;
                    return r2 != null && r2.download && PathRules.Refuse(r2, p) == null;
                }, deviceId);
                // The reply gives the new or reused transfer id, whose offer follows on the same
                // link.
                c.Json(new Dictionary<string, object> { { "t", "pulled" }, { "req", req }, { "id", t.Id } });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                  || ex is ArgumentException || ex is NotSupportedException)
            {
                // Only the exception type is logged, not its message.
                Record("connection-failed", c.DeviceId, "download: " + ex.GetType().Name);
                try { c.Json(new Dictionary<string, object> { { "t", "pulled" }, { "req", req }, { "err", "These files could not be read." } }); }
                catch (ConnectionLost) { }
            }
            catch (ConnectionLost) { }
        }

        // Set while the other device says the link runs over a USB cable.
        public volatile bool CableLink;
        // ==================================================================
        // Sending
        // ==================================================================

        public Transfer SendPaths(IEnumerable<string> files, IEnumerable<string> folders,
                                  string pullReq = null, Func<string, bool> allow = null,
                                  string target = "")
        {
            // A non-null pullReq marks the send as serving a download; such a send skips folders
            // it may not list instead of failing.
            bool pulled = pullReq != null;
            var m = new Manifest { id = Guid.NewGuid().ToString("N"), sender = deviceName };
            var src = new List<string>();
            int skipped = 0;
            // Adds one file with its size and last-write ticks, which SendOne compares later to
            // detect a changed source. Links, names failing the path rule and files the allow
            // callback refuses are counted in skipped instead.
            Action<string, string> add = (full, rel) =>
            {
                var fi = new System.IO.FileInfo(L(full));
                if ((fi.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    ManifestRules.CheckPath(rel) != null || (allow != null && !allow(full))) { skipped++; return; }
                m.files.Add(new ManifestFile { p = rel, s = fi.Length, m = fi.LastWriteTimeUtc.Ticks });
                src.Add(full);
            };

            // Loose files enter under their file name alone, at the top of the destination.
            foreach (var pth in files ?? new string[0]) add(System.IO.Path.GetFullPath(pth), System.IO.Path.GetFileName(pth));

            foreach (var f0 in folders ?? new string[0])
            {
                // Folders are walked depth first with an explicit stack, and each file's relative
                // path is the folder's own name followed by its path below root with '/'
                // separators. For example C:\Data\Pics\a\b.jpg under root C:\Data\Pics becomes
                // Pics/a/b.jpg.
                string root = System.IO.Path.GetFullPath(f0).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                string top = System.IO.Path.GetFileName(root);
                var stack = new Stack<string>();
                stack.Push(root);
                while (stack.Count > 0)
                {
                    string cur = stack.Pop();
                    List<string> ents;
                    try { ents = Directory.EnumerateFileSystemEntries(L(cur)).ToList(); }
                    catch (UnauthorizedAccessException) when (pulled) { skipped++; continue; }
                    foreach (var e in ents)
                    {
                        string ep = e.StartsWith("\\\\?\\") ? e.Substring(4) : e;
                        var attr = File.GetAttributes(e);
                        // Linked folders are not entered and linked files are not added; entries
                        // the allow callback refuses are skipped before either test.
                        if ((attr & FileAttributes.ReparsePoint) != 0 || (allow != null && !allow(ep))) { skipped++; continue; }
                        if ((attr & FileAttributes.Directory) != 0) stack.Push(ep);
                        else add(ep, top + ep.Substring(root.Length).Replace('\\', '/'));
                    }
                }
            }

            string why = ManifestRules.Check(m);
            // The finished manifest must pass its rules; an empty one is reported as nothing to
            // send.
            if (why != null) throw new IOException(m.files.Count == 0 ? "Nothing to send." : why);

            // One file is named by its relative path; more files take the first folder's name, or
            // a count such as "3 files" when only loose files were given.
            m.name = m.files.Count == 1 ? m.files[0].p
                : (folders != null && folders.Any() ? System.IO.Path.GetFileName(System.IO.Path.GetFullPath(folders.First()).TrimEnd(System.IO.Path.DirectorySeparatorChar))
                                                     : m.files.Count + " files");

            Transfer t;
            // An unfinished send of the same list to the same target is reused instead of starting
            // a second one. It keeps its id and journal, and is restarted here only when no worker
            // runs and it had stopped as Interrupted or Failed.
            var existing = List().FirstOrDefault(x => x.Outgoing && SameFiles(x, m, src)
                && string.Equals(x.TargetDevice ?? "", target ?? "", StringComparison.OrdinalIgnoreCase)
                && (x.State == TState.Interrupted || x.State == TState.Failed || x.State == TState.Waiting
                 || x.State == TState.Running || x.State == TState.Paused));
            if (existing != null)
            {
                // A pull that matches an earlier send marks that send pulled and takes the new
                // request tag, so its next offer names this request.
                if (pulled) { existing.Pulled = true; existing.PullReq = pullReq; }
                if (!existing.Worker && (existing.State == TState.Interrupted || existing.State == TState.Failed))
                {
                    existing.Resumes++;
                    Record("files-continued", target ?? "", existing.FileCount + " file(s), " + Interlocked.Read(ref existing.DoneBytes) + " of " + existing.Total + " bytes already there");
                    var c = conn;
                    if (c != null && !c.Dead) StartOutgoing(existing, c);
                }
                return existing;
            }

            // A new send starts as Interrupted, so if no link is up now, RunConnectionInner's
            // resume loop starts it on the next connection.
            t = new Transfer
            {
                Id = m.id, Outgoing = true, M = m, Sources = src.ToArray(),
                State = TState.Interrupted,
                Note = skipped > 0 ? skipped + " links or unsafe names skipped" : "",
                Pulled = pulled, PullReq = pullReq ?? "",
                TargetDevice = target ?? ""
            };
            // On disk first, so the send survives a restart before it goes out.
            WriteAtomic(SendFile(m.id), Wire.Json.Serialize(new SendState { m = m, sources = t.Sources, target = t.TargetDevice, pulled = pulled }));
            Add(t);

            var conn0 = conn;
            // Started only while a live connection exists; otherwise it waits on disk and in the
            // table.
            if (conn0 != null && !conn0.Dead) StartOutgoing(t, conn0);

            return t;
        }

        static string RunText(Transfer t, long bytesNow)
        {
            // The rate covers this run only: bytes moved since RunBytes over the time since
            // RunStart, in MiB per second, and 0 within the first 50 ms. For example 104857600
            // bytes in 10.0 s reads 10.00 MB/s.
            double secs = (double)(Stopwatch.GetTimestamp() - t.RunStart) / Stopwatch.Frequency;
            long moved = Math.Max(0L, bytesNow - t.RunBytes);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return t.FileCount + " file(s), " + t.Total + " bytes; this run " + moved + " bytes in " +
                   secs.ToString("F1", inv) + " s (" + (secs > 0.05 ? moved / secs / (1024.0 * 1024) : 0).ToString("F2", inv) + " MB/s); continued " + t.Resumes + " time(s)";
        }

        // Offering a different list must start over, not silently keep the first one's bytes.
        static bool SameFiles(Transfer x, Manifest m, List<string> src)
        {
            // Order matters: the same files in a different order count as a different list.
            // Sources compare case-insensitively, relative paths exactly, and sizes and write
            // ticks must match too.
            if (x.Sources == null || x.M.files.Count != m.files.Count || x.Sources.Length != src.Count) return false;
            for (int i = 0; i < src.Count; i++)
            {
                var p = x.M.files[i]; var n = m.files[i];
                if (p.s != n.s || p.m != n.m || p.p != n.p
                    || !string.Equals(x.Sources[i], src[i], StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        // Continue a send that failed or was interrupted, using the same list; each file
        // is looked up again before it goes out.
        public void Retry(string id)
        {
            var t = Find(id);
            var c = conn;
            // Needs an outgoing transfer with no worker and a live connection; anything else is
            // ignored without a message.
            if (t == null || !t.Outgoing || t.Worker || c == null || c.Dead) return;
            if (t.State != TState.Failed && t.State != TState.Interrupted) return;
            StartOutgoing(t, c);
        }

        void StartOutgoing(Transfer t, Conn c)
        {
            // Worker is claimed under the transfer's lock, so two callers cannot start two
            // threads. The last run's answer, results, aborted files, pause gate and error are all
            // reset before the offer goes out.
            lock (t) { if (t.Worker) return; t.Worker = true; }
            t.Cts = new CancellationTokenSource();
            t.Answer.Reset(); t.Reply = null;
            t.Results.Clear(); t.Aborted.Clear();
            t.Gate.Set(); t.FilesFailed = 0; t.Error = "";
            t.State = TState.Waiting;
            Notify();

            // A lost connection becomes Interrupted unless a cancel set Cancelled meanwhile. A
            // cancel leaves the state CancelLocal set, and any other exception becomes Failed with
            // its message. Worker is cleared in every case.
            var th = new Thread(() =>
            {
                try { RunOutgoing(t, c); }
                catch (ConnectionLost) { if (t.State != TState.Cancelled) t.State = TState.Interrupted; }
                catch (OperationCanceledException) { }
                catch (Exception ex) { t.State = TState.Failed; t.Error = ex.Message; }
                finally { t.Worker = false; Notify(); }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "send" };
            th.Start();
        }

        void RunOutgoing(Transfer t, Conn c)
        {
            // The offer carries the pull request, if there was one, so the other side
            // knows why the offer came.
            c.Json(new Dictionary<string, object> { { "t", "offer" }, { "m", Wire.Json.Serialize(t.M) }, { "pull", t.PullReq } });

            // Wait for an answer or a cancel; a dropped connection also sets the answer.
            WaitHandle.WaitAny(new[] { t.Answer.WaitHandle, t.Cts.Token.WaitHandle });
            // A cancel wins over an answer that arrived at the same moment.
            t.Cts.Token.ThrowIfCancellationRequested();
            // The read loop's cleanup sets Answer with no reply when the link drops, which ends up
            // here as a lost connection.
            if (c.Dead || t.Reply == null) throw new ConnectionLost();
            // A rejected offer deletes its send state, so it will not be offered again.
            if (Str(t.Reply, "t") == "reject") { t.State = TState.Rejected; t.Error = Str(t.Reply, "why"); DeleteSendState(t); return; }

            // have maps a file index to the receiver's verified chunk hashes, 32 bytes each, in
            // base64; done lists indexes the receiver already finished, and out-of-range ones are
            // ignored.
            var have = new Dictionary<int, byte[]>();
            if (t.Reply.TryGetValue("have", out var hv) && hv is Dictionary<string, object> hm)
                foreach (var kv in hm) have[int.Parse(kv.Key)] = Convert.FromBase64String(kv.Value.ToString());
            if (t.Reply.TryGetValue("done", out var dn) && dn is System.Collections.IEnumerable dl)
                foreach (var o in dl) { int i = Convert.ToInt32(o); if (i >= 0 && i < t.FileCount) t.DoneFiles.Add(i); }
            // Finished files count as results at once, so the wait below does not wait for them.
            foreach (int i in t.DoneFiles) t.Results[i] = true;
            // Resume: the total counts what already exists on the other side.
            Interlocked.Exchange(ref t.DoneBytes, t.DoneFiles.Sum(i => t.M.files[i].s));
            t.FilesOk = t.DoneFiles.Count;
            t.State = TState.Running;
            // RunBytes records ChunkBytesSent at this start, so RunText reports only this run's
            // bytes.
            t.RunStart = Stopwatch.GetTimestamp(); t.RunBytes = Interlocked.Read(ref t.ChunkBytesSent);
            Notify();

            // The 32-hex-character id becomes the 16 bytes at the front of every chunk frame.
            byte[] id = HexBytes(t.Id);
            var buf = new byte[Wire.MaxChunk];

            // Files not yet done go out in order. A read error or a changed source fails only that
            // file, tells the receiver with fail, and moves on; an IO error on a dead link ends
            // the whole run as lost.
            for (int i = 0; i < t.FileCount; i++)
            {
                if (t.DoneFiles.Contains(i)) continue;
                t.Cts.Token.ThrowIfCancellationRequested();
                byte[] h; have.TryGetValue(i, out h);
                string err = null;
                try { SendOne(t, c, id, i, buf, h); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (c.Dead) throw new ConnectionLost();
                    err = ex.Message;
                }
                catch (SourceChanged sc) { err = sc.Message; }
                if (err != null)
                {
                    c.Json(new Dictionary<string, object> { { "t", "fail" }, { "id", t.Id }, { "i", i }, { "err", err } });
                    // Count it now: the drain below can end before the other side's "result" arrives.
                    // Whichever of the two comes first counts it.
                    if (t.Results.TryAdd(i, false)) t.FilesFailed++; t.Error = err; Notify();
                }
            }

            // Waits until every file has a result, checking every 30 ms for a cancel or a dropped
            // link; results arrive on the read thread through OnResult.
            while (t.Results.Count < t.FileCount)
            {
                t.Cts.Token.WaitHandle.WaitOne(30);
                t.Cts.Token.ThrowIfCancellationRequested();
                if (c.Dead) throw new ConnectionLost();
            }
            // Done only when every result is true; the send state is then deleted, so nothing
            // resumes it.
            if (t.Results.Values.All(v => v))
            {
                t.State = TState.Done;
                DeleteSendState(t);
                Record("files-sent", c.DeviceId, RunText(t, Interlocked.Read(ref t.ChunkBytesSent)));
            }
            else
            { t.State = TState.Failed; if (t.Error == null || t.Error.Length == 0) t.Error = "Some files failed."; Record("files-failed", c.DeviceId, "sending: " + t.FilesFailed + " of " + t.FileCount + " file(s) failed"); }
        }

        /// <summary>
        /// Piece size for writing and reading chunk data; a larger chunk moves in several pieces,
        /// each throttled and counted in LiveBytes.
        /// </summary>
        const int Slice = 65536;

        void SendOne(Transfer t, Conn c, byte[] id, int i, byte[] buf, byte[] hashes)
        {
            var f = t.M.files[i];
            var info = new System.IO.FileInfo(L(t.Sources[i]));
            // The source must still exist with the size and write time recorded in the manifest.
            if (!info.Exists || info.Length != f.s || info.LastWriteTimeUtc.Ticks != f.m)
                throw new SourceChanged();

            using (var fs = new FileStream(L(t.Sources[i]), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            using (var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                long off = 0;
                // The receiver's hashes let chunks already on its disk be skipped. Each is read,
                // hashed and compared here, and the first short chunk or mismatch stops the
                // skipping. Skipped bytes still feed the whole-file hash, so the end hash covers
                // the whole file. For example three matching hashes and a fourth bad one resume at
                // 3 × Wire.MaxChunk.
                int haveChunks = hashes == null ? 0 : hashes.Length / 32;
                for (int k = 0; k < haveChunks; k++)
                {
                    int n = ReadFull(fs, buf, Wire.MaxChunk);
                    t.Cts.Token.ThrowIfCancellationRequested();
                    if (n != Wire.MaxChunk) break;
                    var got = Wire.Sha256(buf, 0, n);
                    bool same = true;
                    for (int j = 0; j < 32 && same; j++) same = got[j] == hashes[k * 32 + j];
                    if (!same) break;
                    whole.AppendData(buf, 0, n);
                    off += n;
                    Interlocked.Add(ref t.DoneBytes, n);
                }
                // Seeks back because the comparison may have read one chunk past the resume point.
                fs.Seek(off, SeekOrigin.Begin);

                // The start message gives the resume offset; the receiver's OnStart cuts its part
                // file to that length.
                c.Json(new Dictionary<string, object> { { "t", "start" }, { "id", t.Id }, { "i", i }, { "offset", off } });

                while (off < f.s)
                {
                    // Blocks while paused; a cancel throws from Wait, and CancelLocal also opens
                    // the gate.
                    t.Gate.Wait(t.Cts.Token);
                    // A file the receiver already failed stops quietly; the failure was counted by
                    // OnResult, and RunOutgoing moves to the next file.
                    if (t.Aborted.ContainsKey(i)) return;
                    if (c.Dead) throw new ConnectionLost();
                    int n = ReadFull(fs, buf, (int)Math.Min(Wire.MaxChunk, f.s - off));
                    // Zero bytes before the recorded size means the file shrank.
                    if (n <= 0) throw new SourceChanged();
                    whole.AppendData(buf, 0, n);
                    var sha = Wire.Sha256(buf, 0, n);
                    if (TestCorruptAtOffset >= 0 && off <= TestCorruptAtOffset && TestCorruptAtOffset < off + n)
                    { buf[0] ^= 0xFF; TestCorruptAtOffset = -1; }
                    // c.Chunk writes under the connection's write lock, calling Throttle for each
                    // slice; LiveBytes is zeroed afterwards because DoneBytes then takes the whole
                    // chunk.
                    try { c.Chunk(id, i, off, sha, buf, n, t, Throttle); }
                    finally { Interlocked.Exchange(ref t.LiveBytes, 0); }
                    off += n;
                    Interlocked.Add(ref t.DoneBytes, n);
                    Interlocked.Add(ref t.ChunkBytesSent, n);
                    if (TestDropAfterChunkBytes > 0 && t.ChunkBytesSent >= TestDropAfterChunkBytes)
                    { TestDropAfterChunkBytes = 0; c.Kill(); throw new ConnectionLost(); }
                }

                // Checked again after the last byte, so a change made during the send fails the
                // file.
                info.Refresh();
                if (info.Length != f.s || info.LastWriteTimeUtc.Ticks != f.m) throw new SourceChanged();

                // The whole-file SHA-256 in hex, which OnEnd's verify job compares with its own
                // hash of the part file.
                c.Json(new Dictionary<string, object> { { "t", "end" }, { "id", t.Id }, { "i", i }, { "sha", Wire.Hex(whole.GetHashAndReset()) } });
            }
        }

        // Reads until want bytes are in or the stream ends.
        static int ReadFull(Stream s, byte[] b, int want)
        {
            // Returns fewer than want only at the end of the stream.
            int got = 0;
            while (got < want) { int n = s.Read(b, got, want - got); if (n <= 0) break; got += n; }
            return got;
        }

        /// <summary>
        /// throttleBytes counts bytes since throttleStart, the start of the current measuring
        /// window.
        /// </summary>
        long throttleStart, throttleBytes;
        void Throttle(int n)
        {
            // The sleep keeps bytes in the window at or under limit per elapsed second: at most 1
            // s per call, and only when more than 2 ms ahead. For example with limit 1000000,
            // 500000 bytes after 0.2 s need 0.5 - 0.2 = 0.3 s of sleep. The window restarts after
            // more than four times limit bytes, and whenever the cap is off.
            long limit = LimitBytesPerSecond();
            if (limit <= 0) { throttleBytes = 0; return; }
            long now = Stopwatch.GetTimestamp();
            if (throttleBytes == 0) throttleStart = now;
            throttleBytes += n;
            double need = (double)throttleBytes / limit - (double)(now - throttleStart) / Stopwatch.Frequency;
            if (need > 0.002) Thread.Sleep((int)Math.Min(1000, need * 1000));
            if (throttleBytes > limit * 4) throttleBytes = 0;
        }

        void OnResult(Transfer t, int i, bool ok, string err)
        {
            // Runs on the read thread for each result from the receiver; an index outside the
            // manifest is ignored.
            if (i < 0 || i >= t.FileCount) return;
            // A success is appended to the send journal, so after a restart that file counts as
            // done without being sent again.
            if (ok) { t.DoneFiles.Add(i); File.AppendAllText(SendJournal(t.Id), i + "\n"); t.FilesOk++; }
            // A file this side already failed and counted is not counted again.
            else { t.Aborted[i] = true; if (t.Results.TryAdd(i, false)) t.FilesFailed++; t.Error = err; }
            t.Results[i] = ok;
            Notify();
        }

        void DeleteSendState(Transfer t)
        {
            // Errors are swallowed, so a missing journal or a locked file never stops the caller.
            try { File.Delete(SendFile(t.Id)); File.Delete(SendJournal(t.Id)); } catch { }
        }

        static byte[] HexBytes(string h)
        {
            var b = new byte[16];
            // Reads the first 32 hex characters as 16 bytes; a shorter or non-hex id throws.
            for (int i = 0; i < 16; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return b;
        }

        void OnJson(Conn c, Dictionary<string, object> d)
        {
            string type = Str(d, "t");
            if (type == null) return;
            // The transfer is looked up for every message and is null when the id is missing or
            // unknown; each case checks direction, so a message meant for the other role is
            // ignored.
            var t = Find(Str(d, "id"));
            switch (type)
            {
                case "hello":
                    c.PeerName = Str(d, "name");
                    // A hello with no version counts as version 1.
                    c.PeerVersion = d.TryGetValue("v", out var vv) && vv != null ? Convert.ToInt32(vv) : 1;
                    c.SaidCable = d.TryGetValue("cable", out var cv) && cv != null && Convert.ToInt32(cv) == 1;
                    CableLink = c.SaidCable;
                    if (c.SaidCable) Record("files-link", c.DeviceId, "USB cable");
                    // Only a peer of version 2 or later gets the SilenceMs timeout, because only
                    // such a peer is expected to send the pings that keep a quiet link alive.
                    if (c.PeerVersion >= 2 && c.SetTimeouts != null)
                        try { c.SetTimeouts(SilenceMs); } catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is System.Net.Sockets.SocketException) { }
                    Notify();
                    break;
                case "browse":
                    // Browse and pull run on the thread pool, so listing folders or walking files
                    // does not hold up chunk reads.
                    ThreadPool.QueueUserWorkItem(_ => Answer(c, d));
                    break;
                case "pull":
                    ThreadPool.QueueUserWorkItem(_ => Pull(c, d));
                    break;
                case "offer":
                    OnOffer(c, d);   // inline, on the connection's thread
                    break;
                case "accept":
                case "reject":
                    // Stores the reply and wakes RunOutgoing, which waits on Answer.
                    if (t != null && t.Outgoing) { t.Reply = d; t.Answer.Set(); }
                    break;
                case "start":
                    if (t != null && !t.Outgoing) OnStart(c, t, (int)Num(d, "i"), Num(d, "offset"));
                    break;
                case "end":
                    if (t != null && !t.Outgoing) OnEnd(c, t, (int)Num(d, "i"), Str(d, "sha"));
                    break;
                case "fail":
                    if (t != null && !t.Outgoing)
                    {
                        int fi = (int)Num(d, "i");
                        // The sender gave up on this file: the part is closed and the failure goes
                        // back as a result.
                        ClosePart(t, false);
                        Result(c, t, fi, false, Str(d, "err"));
                    }
                    break;
                case "result":
                    if (t != null && t.Outgoing) OnResult(t, (int)Num(d, "i"), Convert.ToBoolean(d["ok"]), Str(d, "err"));
                    break;
                // The peer's pause closes this side's gate too, so a sender here stops between
                // chunks; the state changes only from Running or Paused.
                case "pause":  if (t != null) { t.Gate.Reset(); if (t.State == TState.Running) t.State = TState.Paused; Notify(); } break;
                case "resume": if (t != null) { t.Gate.Set(); if (t.State == TState.Paused) t.State = TState.Running; Notify(); } break;
                case "cancel": if (t != null) CancelLocal(t); break;
                case "ping": break;      // says the link is alive; nothing to do with it
            }
        }

        void OnOffer(Conn c, Dictionary<string, object> d)
        {
            // With a policy set, a device without send permission is rejected. The manifest is
            // parsed only to echo its id, and a parse failure leaves the id empty.
            if (PeerPolicy != null)
            {
                var rr = Rules(c);
                if (rr == null || !rr.send)
                {
                    string rid = "";
                    try { var rm = Wire.Json.Deserialize<Manifest>(Str(d, "m")); if (rm != null) rid = rm.id; }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    Record("denied-action", c.DeviceId, "send to this PC");
                    c.Json(new Dictionary<string, object> { { "t", "reject" }, { "id", rid },
                        { "why", "The PC owner has not allowed this device to send files." } });
                    return;
                }
            }
            Manifest m;
            // An unparsable manifest throws ProtocolError, which ends the read loop and the
            // connection.
            try { m = Wire.Json.Deserialize<Manifest>(Str(d, "m")); }
            catch { throw new ProtocolError("bad manifest"); }
            string why = ManifestRules.Check(m);
            if (why != null) { string bid = m != null ? m.id : ""; c.Json(new Dictionary<string, object> { { "t", "reject" }, { "id", bid }, { "why", "unsafe manifest: " + why } }); return; }
            // The sender shown comes from the hello, falling back to the manifest's own field.
            m.sender = c.PeerName.Length > 0 ? c.PeerName : m.sender;

            var prior = Find(m.id);
            // An offer whose id matches an accepted receive with saved state is a resume: it is
            // accepted again without asking if the manifest digest is unchanged and the acceptance
            // is at most AcceptValidDays old, and rejected otherwise.
            if (prior != null && !prior.Outgoing && prior.Dest.Length > 0 && File.Exists(RecvFile(m.id)))
            {
                // An offer this side already accepted resumes, if it is the same list and the acceptance is recent.
                var rs = Wire.Json.Deserialize<RecvState>(File.ReadAllText(RecvFile(m.id)));
                if (rs.digest == m.Digest() && (DateTime.UtcNow - new DateTime(rs.acceptedTicks, DateTimeKind.Utc)).TotalDays <= AcceptValidDays)
                {
                    prior.Resumes++;
                    SendAccept(c, prior);
                    return;
                }
                c.Json(new Dictionary<string, object> { { "t", "reject" }, { "id", m.id },
                       { "why", "the files changed or the acceptance expired; send them again" } });
                return;
            }
            // At most 8 incoming offers may wait for an answer; with 8 waiting, the next one is
            // rejected.
            if (List().Count(x => x.State == TState.Waiting && !x.Outgoing) >= 8)
            { c.Json(new Dictionary<string, object> { { "t", "reject" }, { "id", m.id }, { "why", "too many pending requests" } }); return; }
            // FromDevice records which device made the offer.
            var t = new Transfer { Id = m.id, M = m, FromDevice = c.DeviceId };
            Add(t);

            Record("files-offered", c.DeviceId, m.files.Count + " file(s)");
            var h = IncomingOffer;
            if (h != null) h(t);
        }

        // The user accepted the offer into dest.
        public void Accept(string id, string dest)
        {
            var t = Find(id);
            var c = conn;
            // Needs a connection reference; the destination is resolved to a full path, created if
            // missing, and refused if it is a link.
            if (t == null || t.Outgoing || c == null) return;
            string full = System.IO.Path.GetFullPath(dest);
            if (!Directory.Exists(L(full))) Directory.CreateDirectory(L(full));
            if ((File.GetAttributes(L(full)) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The destination folder is a link. Choose a normal folder.");

            // The destination's own drive must hold the whole transfer.
            if (FreeSpace(full) < t.Total)
                throw new IOException("Not enough free space on the destination drive.");
            // Dest is set only after both checks pass, so a refused folder leaves the offer
            // unaccepted.
            t.Dest = full;
            // The acceptance, with the manifest digest and time, is written before the answer, so
            // OnOffer can match a repeated offer even after a restart.
            WriteAtomic(RecvFile(id), Wire.Json.Serialize(new RecvState { m = t.M, dest = full, digest = t.M.Digest(), acceptedTicks = DateTime.UtcNow.Ticks }));
            // Folder for the per-file hash sidecars OnStart writes.
            Directory.CreateDirectory(Path.Combine(recvDir, id));
            SendAccept(c, t);
        }

        public void Reject(string id, string why = "The other device declined.")
        {
            var t = Find(id); var c = conn;
            // The state becomes Rejected even without a link; the reject message goes only over a
            // live one.
            if (t == null || t.Outgoing) return;
            t.State = TState.Rejected; Notify();
            if (c != null && !c.Dead) { try { c.Json(new Dictionary<string, object> { { "t", "reject" }, { "id", id }, { "why", why } }); } catch (ConnectionLost) { } }
        }

        void SendAccept(Conn c, Transfer t)
        {
            while (Volatile.Read(ref verifying) > 0) Thread.Sleep(20);

            // Read after the wait above, so files whose verify job just finished are in the
            // journal and are not offered as partial.
            t.DoneFiles = Journal(RecvJournal(t.Id));
            t.Results.Clear(); t.Aborted.Clear(); t.FilesFailed = 0; t.Error = "";

            var have = new Dictionary<string, object>();
            long reserveCredit = 0;
            // For each unfinished file, the verified chunk hashes go out as have, and those bytes
            // are credited against the space still needed.
            foreach (int i in Enumerable.Range(0, t.FileCount).Where(x => !t.DoneFiles.Contains(x)))
            {
                byte[] hs = VerifiedPrefix(t, i);
                if (hs != null && hs.Length > 0)
                {
                    have[i.ToString()] = Convert.ToBase64String(hs);
                    // Bytes already on disk count against the space still needed.
                    reserveCredit += (hs.Length / 32) * (long)Wire.MaxChunk;
                }
            }
            // Finished files credit their whole size and count as results, so Result's completion
            // check includes them.
            foreach (int i in t.DoneFiles) { reserveCredit += t.M.files[i].s; t.Results[i] = true; }

            // Free space must cover the total less the credit; for example a 10 GB transfer with 4
            // GB already there needs 6 GB free. Too little rejects the offer and fails the
            // transfer.
            if (FreeSpace(t.Dest) < t.Total - reserveCredit)
            {
                c.Json(new Dictionary<string, object> { { "t", "reject" }, { "id", t.Id }, { "why", "Not enough free space on the receiving drive." } });
                t.State = TState.Failed; t.Error = "Not enough free space."; Notify();
                return;
            }
            // DoneBytes restarts from what is already on disk.
            Interlocked.Exchange(ref t.DoneBytes, reserveCredit);
            t.FilesOk = t.DoneFiles.Count;

            t.State = TState.Running;
            t.RunStart = Stopwatch.GetTimestamp(); t.RunBytes = Interlocked.Read(ref t.ChunkBytesReceived);
            Notify();
            // RunOutgoing reads have and done from this message to decide what to skip.
            c.Json(new Dictionary<string, object> { { "t", "accept" }, { "id", t.Id }, { "have", have }, { "done", t.DoneFiles.ToArray() } });
        }

        // ---- receive side ----

        string PartPath(Transfer t, int i, bool create)
        {
            // The part file sits beside the final name with a suffix from the first 8 characters
            // of the id, so parts of two transfers with the same name stay apart.
            return SafeFinal(t.Dest, t.M.files[i].p, create) + ".pcspart-" + t.Id.Substring(0, 8);
        }

        byte[] VerifiedPrefix(Transfer t, int i)
        {
            try
            {
                string side = SideFile(t.Id, i);
                if (!File.Exists(side)) return null;
                string part = PartPath(t, i, false);
                if (!File.Exists(L(part))) return null;
                byte[] all = File.ReadAllBytes(side);
                long have = new System.IO.FileInfo(L(part)).Length;
                // Only chunks that are both hashed in the sidecar and fully on disk count, and
                // only the last of them is checked against its data; a mismatch drops that one.
                // For example 5 hashes with 4.5 chunks of data give good = 4, check the fourth
                // chunk, and return 128 or 96 bytes. Either file missing, or a read failure, gives
                // null.
                int good = (int)Math.Min(all.Length / 32, have / Wire.MaxChunk);
                if (good > 0)
                {
                    using (var fs = new FileStream(L(part), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var buf = new byte[Wire.MaxChunk];
                        fs.Seek((long)(good - 1) * Wire.MaxChunk, SeekOrigin.Begin);
                        int n = ReadFull(fs, buf, Wire.MaxChunk);
                        var got = Wire.Sha256(buf, 0, n);
                        bool same = n == Wire.MaxChunk;
                        for (int j = 0; j < 32 && same; j++) same = got[j] == all[(good - 1) * 32 + j];
                        if (!same) good--;      // the last chunk did not survive; refetch one
                    }
                }
                return all.Take(good * 32).ToArray();
            }
            catch (IOException) { return null; }
        }

        void OnStart(Conn c, Transfer t, int i, long offset)
        {
            // A start is a protocol violation unless the offer was accepted and the index is valid
            // and not already done.
            if (t.Dest.Length == 0 || i < 0 || i >= t.FileCount || t.DoneFiles.Contains(i))
                throw new ProtocolError("start for a file that was not accepted");
            var f = t.M.files[i];
            // The offset must be a whole number of chunks within the file, matching the sender's
            // hash-based skip.
            if (offset < 0 || offset > f.s || offset % Wire.MaxChunk != 0)
                throw new ProtocolError("bad resume offset");
            // Any part file still open is closed first; only one file is written at a time.
            ClosePart(t, false);
            // The file is no longer aborted, so chunks from this new start are accepted.
            t.Aborted.TryRemove(i, out _);

            FileStream fs = null, side = null;
            try
            {
                string part = PartPath(t, i, true);
                if (offset > 0)
                {
                    // Resuming needs at least offset bytes already in the part file.
                    if (!File.Exists(L(part)) || new System.IO.FileInfo(L(part)).Length < offset)
                        throw new ProtocolError("resume offset beyond the data on disk");
                }
                fs = new FileStream(L(part), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
                // Bytes past offset are cut off, so stale data from an earlier run never mixes in.
                fs.SetLength(offset);
                fs.Seek(offset, SeekOrigin.Begin);

                // A file of at most one chunk gets no sidecar.
                if (f.s > Wire.MaxChunk)
                {
                    Directory.CreateDirectory(Path.Combine(recvDir, t.Id));
                    side = new FileStream(SideFile(t.Id, i), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                    // The hash sidecar keeps one hash per whole chunk before the offset.
                    side.SetLength(offset / Wire.MaxChunk * 32);
                    side.Seek(0, SeekOrigin.End);
                }

                // Published under the transfer's lock, the lock OnChunk writes under.
                lock (t) { t.Part = fs; t.Side = side; t.Cur = i; t.Pos = offset; t.CurPart = part; }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Streams opened before the failure are not held by t yet.
                if (side != null) side.Dispose();
                if (fs != null) fs.Dispose();
                ClosePart(t, false);
                // The failure goes back as a result for this file only; the read loop continues.
                Result(c, t, i, false, ex.Message);
            }
        }

        void OnChunk(Conn c, byte[] b, int len)
        {
            string idHex = Wire.Hex(b.Take(16).ToArray());
            var t = Find(idHex);
            if (t == null || t.Outgoing) throw new ProtocolError("chunk for an unknown transfer");

            // Index is 4 bytes and offset 8 bytes, both big-endian, in the layout Conn.Chunk
            // writes.
            int index = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
            long offset = 0;
            for (int k = 0; k < 8; k++) offset = (offset << 8) | b[20 + k];

            if (t.Aborted.ContainsKey(index)) return;
            int n = len - 60;
            // A chunk must be for the open file, at exactly the next position, and must not run
            // past the file's size.
            if (t.Cur != index || offset != t.Pos || index < 0 || index >= t.FileCount || offset + n > t.M.files[index].s)
            {
                // A cancel on another thread may have aborted the file since the check above.
                if (t.Aborted.ContainsKey(index)) return;
                throw new ProtocolError("chunk out of order");
            }

            // The data's SHA-256 must match the 32 bytes the sender put in the header. A mismatch
            // fails the file without writing the chunk, so the part and sidecar end at the last
            // good chunk and a retry resumes there.
            var sha = Wire.Sha256(b, 60, n);
            bool same = true;
            for (int k = 0; k < 32 && same; k++) same = sha[k] == b[28 + k];
            if (!same)
            {
                ClosePart(t, false);
                Result(c, t, index, false, "a chunk failed its integrity check; retry to continue from the last good chunk");
                return;
            }

            // An IO error while writing, including a full drive, fails only this file; the read
            // loop goes on.
            try
            {
                // Under the lock ClosePart takes: a chunk whose part file a cancel on another
                // thread closed meanwhile is dropped.
                lock (t)
                {
                    if (t.Part == null) return;
                    t.Part.Write(b, 60, n);
                    if (t.Side != null) t.Side.Write(sha, 0, 32);
                    t.Pos += n;
                    Interlocked.Add(ref t.DoneBytes, n);
                    Interlocked.Add(ref t.ChunkBytesReceived, n);
                    // Every 64 chunks the streams are flushed and free space is checked.
                    if (++t.ChunksSinceCheck >= 64)     // every 64 chunks, a look at the disk
                    {
                        t.ChunksSinceCheck = 0;
                        t.Part.Flush();
                        if (t.Side != null) t.Side.Flush();
                        if (FreeSpace(t.Dest) < n) throw new IOException("The destination drive is full.");
                    }
                }
            }
            catch (IOException ex) { ClosePart(t, false); Result(c, t, index, false, ex.Message); }
        }

        void OnEnd(Conn c, Transfer t, int i, string sha)
        {
            if (t.Aborted.ContainsKey(i)) return;
            // The end must be for the open file with all of its bytes received.
            if (t.Cur != i || t.Pos != t.M.files[i].s)
            {
                if (t.Aborted.ContainsKey(i)) return;
                throw new ProtocolError("file ended early");
            }
            // The part path is taken before ClosePart clears the current file.
            string part = t.CurPart;
            ClosePart(t, false);

            // Counted before queuing, so a SendAccept that starts now waits for this job.
            Interlocked.Increment(ref verifying);
            verifyQueue.Add(() =>
            {
                bool ok = false; string err = "";
                try
                {
                    string got;
                    // The part is reread from disk, so the hash covers what was actually written.
                    using (var fs = new FileStream(L(part), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
                    using (var sha2 = SHA256.Create())
                        got = Wire.Hex(sha2.ComputeHash(fs));

                    // Compared as hex text with the sender's hash. A mismatch deletes the part and
                    // the sidecar, so a retry sends that file from the start.
                    if (got != sha)
                    {
                        err = "the finished file failed its SHA-256 check; retry to send it again";
                        File.Delete(L(part));
                        File.Delete(SideFile(t.Id, i));
                    }
                    else
                    {
                        // A good file moves to a free name under Dest and never over an existing
                        // file, then gets the mark and the sender's write time.
                        string final = Unique(SafeFinal(t.Dest, t.M.files[i].p, true));
                        File.Move(L(part), L(final));
                        t.Finals[i] = final;
                        MarkFromOutside(final);     // from the other device, the same as any download
                        try { File.SetLastWriteTimeUtc(L(final), new DateTime(t.M.files[i].m, DateTimeKind.Utc)); }
                        catch { }

                        // Journalled only after the move, so after a restart a file counts as done
                        // only once it is in place.
                        File.AppendAllText(RecvJournal(t.Id), i + "\n");
                        try { File.Delete(SideFile(t.Id, i)); } catch { }
                        ok = true;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { err = ex.Message; }
                // Dropped before Result, so a waiting SendAccept can go on.
                Interlocked.Decrement(ref verifying);
                // Result runs here on the verify thread, not on the read thread.
                Result(c, t, i, ok, err);
            });
        }

        void Result(Conn c, Transfer t, int i, bool ok, string err)
        {
            // The outcome is recorded locally, sent to the sender while the link lives, and the
            // whole transfer is decided once every file has one.
            if (ok) { t.DoneFiles.Add(i); t.FilesOk++; }
            else { t.Aborted[i] = true; t.FilesFailed++; t.Error = err; }
            t.Results[i] = ok;

            try
            {
                if (!c.Dead) c.Json(new Dictionary<string, object> { { "t", "result" }, { "id", t.Id }, { "i", i }, { "ok", ok }, { "err", err } });
            }
            catch (ConnectionLost) { }

            // The transfer ends only when every file has a result. It is Done only if all
            // succeeded. A cancelled one stays cancelled.
            if (t.Results.Count >= t.FileCount && t.State != TState.Cancelled)
            {
                // A fully successful receive deletes its state, journal and sidecars; a failed one
                // keeps them, so it can resume.
                if (t.Results.Values.All(v => v))
                { t.State = TState.Done; DeleteRecvState(t); Record("files-received", c.DeviceId, RunText(t, Interlocked.Read(ref t.ChunkBytesReceived))); }  // sender's device
                else
                { t.State = TState.Failed; Record("files-failed", c.DeviceId, "receiving: " + t.FilesFailed + " of " + t.FileCount + " file(s) failed"); }
            }
            Notify();
        }

        void DeleteRecvState(Transfer t)
        {
            try
            {
                File.Delete(RecvFile(t.Id)); File.Delete(RecvJournal(t.Id));
                string d = Path.Combine(recvDir, t.Id);
                // Removes the sidecar folder and everything in it; all errors are swallowed.
                if (Directory.Exists(d)) Directory.Delete(d, true);
            }
            catch { }
        }

        void Tell(string kind, string id)
        {
            var c = conn;
            // Best effort: with no live link nothing is sent, and a failed write is ignored.
            if (c != null && !c.Dead) { try { c.Json(new Dictionary<string, object> { { "t", kind }, { "id", id } }); } catch (ConnectionLost) { } }
        }

        public void Pause(string id)
        {
            var t = Find(id);
            // Only a Running transfer pauses; closing the gate stops this side's sender, and the
            // peer closes its own gate on the message.
            if (t == null || t.State != TState.Running) return;
            t.Gate.Reset(); t.State = TState.Paused; Tell("pause", id); Notify();
        }

        public void Resume(string id)
        {
            var t = Find(id);
            if (t == null) return;
            // A paused transfer opens its gate and tells the peer; any other outgoing state goes
            // to Retry, which acts only on Failed or Interrupted sends.
            if (t.State == TState.Paused) { t.Gate.Set(); t.State = TState.Running; Tell("resume", id); Notify(); }
            else if (t.Outgoing) Retry(id);     // a send that was interrupted picks up again
        }

        public void Cancel(string id)
        {
            var t = Find(id);
            if (t == null) return;
            // The peer is told first, then local state is torn down.
            Tell("cancel", id);
            CancelLocal(t);
        }

        void CancelLocal(Transfer t)
        {
            // Set first, so the sending thread's catch and Result's completion check both leave it
            // Cancelled.
            t.State = TState.Cancelled;
            // Cancelling the token stops a sender; opening the gate and setting Answer wakes a
            // thread that is paused or waiting for an answer, so it sees the cancel.
            t.Cts.Cancel(); t.Gate.Set(); t.Answer.Set();

            if (t.Outgoing)
            {
                // A cancelled send deletes its state, so it never resumes.
                DeleteSendState(t);
            }
            else
            {
                // Chunks still in flight are dropped quietly, as for a failed file. Marked before
                // the part file closes, so a chunk that arrives after the close is not out of order.
                for (int i = 0; i < t.FileCount; i++) t.Aborted[i] = true;
                ClosePart(t, false);
                if (t.Dest.Length > 0)
                {
                    // Part files of unfinished files are deleted; files already finished and moved
                    // into place stay.
                    for (int i = 0; i < t.FileCount; i++)
                    {
                        if (t.DoneFiles.Contains(i)) continue;
                        try { string p = PartPath(t, i, false); if (File.Exists(L(p))) File.Delete(L(p)); } catch { }
                    }
                }
                DeleteRecvState(t);
            }
            Notify();
        }

        /// <summary>
        /// Adds the given transfer to the table and notifies, without writing any state files.
        /// </summary>
        public void PreviewAdd(Transfer t) { Add(t); }

        public void Forget(string id)
        {
            // Removes it from the table only; any state files stay on disk, and LoadState reads
            // them the next time an engine is created.
            lock (listLock) transfers.Remove(id);
            Notify();
        }

        // Drops the current connection.
        public void Disconnect()
        {
            var c = conn;
            // Closing the stream makes the read loop fail, which runs its cleanup and marks
            // running transfers Interrupted.
            if (c != null) c.Kill();
        }

        sealed class ConnectionLost : Exception { }

        /// <summary>
        /// Contents of a send's id.json: the manifest, source paths in manifest order, the target
        /// device id, and the pulled flag.
        /// </summary>
        public sealed class SendState { public Manifest m; public string[] sources; public string target; public bool pulled; }
        /// <summary>
        /// digest and acceptedTicks let OnOffer decide whether a repeated offer may resume.
        /// </summary>
        public sealed class RecvState { public Manifest m; public string dest; public string digest; public long acceptedTicks; }
        sealed class SourceChanged : Exception { public SourceChanged() : base("the source file changed during the transfer") { } }

        // ==================================================================
        // One connection
        // ==================================================================

        sealed class Conn
        {
            public Action<int> SetTimeouts;
            public readonly Stream S;
            public volatile bool Dead;
            public string DeviceId = "";
            /// <summary>
            /// Held for each whole frame, so frames written from several threads never interleave
            /// on the stream.
            /// </summary>
            public readonly object W = new object();
            public string PeerName = "";
            public volatile bool SaidCable;
            /// <summary>
            /// Stays 1 until the peer's hello says otherwise.
            /// </summary>
            public volatile int PeerVersion = 1;

            public Conn(Stream s) { S = s; }

            public void Json(Dictionary<string, object> d)
            {
                // Any write failure kills the connection and becomes ConnectionLost, the exception
                // callers handle.
                var body = Encoding.UTF8.GetBytes(Wire.Json.Serialize(d));
                try
                {
                    lock (W) { Wire.WriteHeader(S, 1, body.Length); S.Write(body, 0, body.Length); S.Flush(); }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                { Kill(); throw new ConnectionLost(); }
            }

            // id(16) + index(4) + offset(8) + sha(32) + data
            public void Chunk(byte[] id, int index, long offset, byte[] sha, byte[] data, int n, Transfer t, Action<int> throttle)
            {
                // Builds the 60-byte header the read loop parses: the id, the big-endian index and
                // offset, and the chunk's SHA-256.
                var pre = new byte[60];
                Buffer.BlockCopy(id, 0, pre, 0, 16);
                pre[16] = (byte)(index >> 24); pre[17] = (byte)(index >> 16);
                pre[18] = (byte)(index >> 8); pre[19] = (byte)index;
                for (int k = 0; k < 8; k++) pre[20 + k] = (byte)(offset >> (56 - 8 * k));
                Buffer.BlockCopy(sha, 0, pre, 28, 32);

                try
                {
                    // The whole frame is written under W, and throttle sleeps inside the lock, so
                    // a throttled chunk also delays control messages.
                    lock (W)
                    {
                        Wire.WriteHeader(S, 2, 60 + n);
                        S.Write(pre, 0, pre.Length);
                        for (int off = 0; off < n; off += Slice)
                        {
                            int part = Math.Min(Slice, n - off);
                            throttle(part);
                            S.Write(data, off, part);
                            // Counts each written slice for live progress; the sender zeroes it
                            // once the chunk is added to DoneBytes.
                            Interlocked.Add(ref t.LiveBytes, part);
                        }
                        S.Flush();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                { Kill(); throw new ConnectionLost(); }
            }

            public void Kill()
            {
                // Dead is set before the close, so other threads stop using the connection; Kill
                // may be called more than once, and close errors are swallowed.
                Dead = true;
                try { S.Close(); } catch { }
            }
        }
    }

}
