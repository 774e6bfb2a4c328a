/*
 * Runs real transfers between a PC engine and a device engine over a loopback TLS link, plus a
 * hand-written peer for requests no engine sends. Engines pairs the two TransferEngine instances,
 * and the PC looks up the device's rights through PeerPolicy on each request. Tests can therefore
 * change Rules mid-test and see the effect at once or after reconnecting. RawPeer writes framed
 * JSON messages directly and queues the replies by type. The tests cover name collisions, rights,
 * unsafe paths, resume after a dropped link, integrity failures with retry, pause, cancel, reject,
 * and browse and download under the device rules.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PcStreamSecure;
using PcStreamTransfer;
using Xunit;

namespace PcStreamSecure.Tests
{
    /// <summary>The PC's engine and a device's engine on one loopback TLS link, as FileLink and the PC join them.</summary>
    sealed class Engines
    {
        public readonly Identity PcId = Identity.LoadOrCreate(Path.Combine(T.Dir(), "pc.dat"));
        public readonly TransferEngine Pc = new TransferEngine(T.Dir(), "PC");
        public readonly TransferEngine Dev = new TransferEngine(T.Dir(), "Phone");
        /// <summary>
        /// Left mutable on purpose: PeerPolicy returns this same object, so edits to its rights or
        /// roots take effect without rebuilding the engines.
        /// </summary>
        public Device Rules;
        /// <summary>
        /// Holds the cut action of the current link, so Cut always severs the most recent Connect.
        /// </summary>
        Action cut;

        public Engines(string rights)
        {
            Rules = T.Rights(T.DeviceId(), rights);
            // The PC only gets rules for a connection whose id equals Rules.id; any other peer
            // gets null.
            Pc.PeerPolicy = id => Sec.SameHex(id, Rules.id) ? Rules : null;
            Connect();
        }

        public void Connect()
        {
            var l = T.TlsLink(PcId);
            cut = l.cut;
            string dev = T.DeviceId();
            new Thread(() => Pc.RunConnection(l.pc, dev)) { IsBackground = true }.Start();
            // The device is given the id of the PC's certificate, which ties its side of the link
            // to this PC identity.
            new Thread(() => Dev.RunConnection(l.device, Sec.CertId(PcId.Cert.RawData))) { IsBackground = true }.Start();
            // Connect returns only after the hello exchange, when each side knows the other's
            // name.
            T.Until(() => Pc.PeerName == "Phone" && Dev.PeerName == "PC");
        }

        /// <summary>
        /// Waits until both engines report the link as down, so the next step does not race a
        /// half-closed connection.
        /// </summary>
        public void Cut() { cut(); T.Until(() => !Pc.Connected && !Dev.Connected); }

        /// <summary>Sends from the device; the PC accepts into dest.</summary>
        public Transfer Send(string dest, string[] files, string[] folders = null)
        {
            var t = Dev.SendPaths(files, folders);
            // The PC only knows the offer once it has arrived, so Accept must wait for Find to see
            // the same transfer id.
            T.Until(() => Pc.Find(t.Id) != null);
            Pc.Accept(t.Id, dest);
            return t;
        }

        public void Both(Transfer t, TState s)
        {
            // On timeout, the message shows both sides' current states, which tells which side did
            // not reach the expected one.
            T.Until(() => t.State == s && Pc.Find(t.Id).State == s, 30000, "both " + s + ", now " + t.State + " / " + Pc.Find(t.Id).State);
        }
    }

    /// <summary>A device that speaks the transfer wire by hand: for requests no engine method sends.</summary>
    sealed class RawPeer
    {
        readonly Stream s;
        /// <summary>
        /// The reader thread fills this queue, and Next drains it.
        /// </summary>
        readonly BlockingCollection<Dictionary<string, object>> got = new BlockingCollection<Dictionary<string, object>>();
        /// <summary>
        /// Holds messages that arrived while Next was waiting for a different type.
        /// </summary>
        readonly List<Dictionary<string, object>> kept = new List<Dictionary<string, object>>();

        public RawPeer(Stream s)
        {
            this.s = s;
            // The hello is sent first because the PC's engine expects a peer to introduce itself
            // before other requests.
            Send("hello", "name", "Raw", "v", 1);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Each frame is a header with a kind and a length, followed by exactly
                        // that many bytes.
                        byte kind; int n; Wire.ReadHeader(s, out kind, out n);
                        var b = new byte[n]; Wire.ReadExact(s, b, 0, n);
                        // Only kind 1 frames, which hold JSON messages, are queued; other kinds
                        // are read and dropped so the stream stays in step.
                        if (kind == 1) got.Add(Wire.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(b)));
                    }
                }
                catch (IOException) { }
            }) { IsBackground = true }.Start();
        }

        public void Send(string t, params object[] kv)
        {
            var b = Encoding.UTF8.GetBytes(Wire.Json.Serialize(Frame.Msg(t, kv)));
            // The header must carry the exact body length, and Flush pushes the frame out before
            // the caller waits for a reply.
            Wire.WriteHeader(s, 1, b.Length); s.Write(b, 0, b.Length); s.Flush();
        }

        public Dictionary<string, object> Next(string t)
        {
            // What came first but was not asked for yet waits for its turn.
            var m = kept.FirstOrDefault(x => Frame.Str(x, "t") == t);
            if (m != null) { kept.Remove(m); return m; }
            // Each wait has its own timeout, so unrelated messages arriving steadily can make Next
            // wait longer than one period before it throws.
            while (got.TryTake(out m, 10000)) { if (Frame.Str(m, "t") == t) return m; kept.Add(m); }
            throw new TimeoutException("no " + t);
        }
    }

    public class TransferTests
    {
        /// <summary>
        /// Returns the path so a file can be created inline where a path argument is expected.
        /// </summary>
        static string Write(string path, byte[] b) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, b); return path; }
        /// <summary>
        /// The seed is the size, so equal sizes always give equal bytes.
        /// </summary>
        static byte[] Random(int n) { var b = new byte[n]; new System.Random(n).NextBytes(b); return b; }
        const int MiB = 1024 * 1024;

        [Fact]
        public void Files_and_folders_arrive_whole_and_never_overwrite()
        {
            var e = new Engines("s");
            string src = T.Dir(), dest = T.Dir();
            Write(Path.Combine(dest, "a.txt"), Encoding.UTF8.GetBytes("already here"));
            var big = Random(5 * MiB);
            Write(Path.Combine(src, "box", "sub", "c.bin"), big);
            Write(Path.Combine(src, "box", "b.txt"), new byte[0]);
            var t = e.Send(dest, new[] { Write(Path.Combine(src, "a.txt"), Encoding.UTF8.GetBytes("alpha")) }, new[] { Path.Combine(src, "box") });
            e.Both(t, TState.Done);

            // The file already at the destination is left alone, and the incoming copy gets a "
            // (1)" suffix.
            Assert.Equal("already here", File.ReadAllText(Path.Combine(dest, "a.txt")));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dest, "a (1).txt")));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(dest, "box", "sub", "c.bin")));
            Assert.Empty(File.ReadAllBytes(Path.Combine(dest, "box", "b.txt")));
            var got = e.Pc.Find(t.Id);
            Assert.Equal(3, got.FilesOk);
            // Shown reaching Total shows the progress display counted every byte, including the
            // empty file.
            Assert.Equal(got.Total, got.Shown);
            // Partial files use the ".pcspart-" pattern, and none may remain once the transfer is
            // done.
            Assert.Empty(Directory.GetFiles(dest, "*.pcspart-*", SearchOption.AllDirectories));
        }

        [Fact]
        public void Offers_without_the_right_or_with_unsafe_paths_are_rejected()
        {
            var e = new Engines("m");
            var t = e.Dev.SendPaths(new[] { Write(Path.Combine(T.Dir(), "x.txt"), new byte[3]) }, null);
            T.Until(() => t.State == TState.Rejected);
            // The "m" rights lack sending, so the device's own offer is rejected and the PC keeps
            // no record of it.
            Assert.Contains("not allowed", t.Error);
            Assert.Null(e.Pc.Find(t.Id));

            e.Rules.send = true;
            e.Cut();
            var l = T.TlsLink(e.PcId);
            new Thread(() => e.Pc.RunConnection(l.pc, e.Rules.id)) { IsBackground = true }.Start();
            var raw = new RawPeer(l.device);
            // A manifest path climbing out with "../" cannot be produced by SendPaths, so the raw
            // peer sends it by hand.
            var m = new Manifest { id = Guid.NewGuid().ToString("N"), files = { new ManifestFile { p = "../x", s = 1 } } };
            raw.Send("offer", "m", Wire.Json.Serialize(m));
            var r = raw.Next("reject");
            Assert.Equal(m.id, r["id"]);
            Assert.StartsWith("unsafe manifest", (string)r["why"]);
            Assert.Null(e.Pc.Find(m.id));
        }

        [Fact]
        public void A_dropped_link_resumes_from_the_last_good_chunk()
        {
            var e = new Engines("s");
            var data = Random(10 * MiB);
            string dest = T.Dir();
            // The drop leaves two chunks sent, so the bound below implies 4 MiB chunks. The 8 MiB
            // before the drop plus the 2 MiB left gives 10, and one repeated chunk gives 14.
            e.Dev.TestDropAfterChunkBytes = 8 * MiB;
            var t = e.Send(dest, new[] { Write(Path.Combine(T.Dir(), "movie.bin"), data) });
            T.Until(() => !e.Dev.Connected);
            // Cut also waits for the PC's side to notice the dropped link before the state is
            // checked.
            e.Cut();
            Assert.Equal(TState.Interrupted, t.State);

            // Reconnecting alone resumes the interrupted transfer; no call to the engine is
            // needed.
            e.Connect();
            e.Both(t, TState.Done);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dest, "movie.bin")));
            // The first two chunks were not sent again (one may be, if it had not landed).
            Assert.InRange(t.ChunkBytesSent, 10 * MiB, 14 * MiB);
        }

        [Fact]
        public void A_corrupted_chunk_fails_that_file_only_and_retry_completes_it()
        {
            var e = new Engines("s");
            string src = T.Dir(), dest = T.Dir();
            var data = Random(5 * MiB);
            // Corrupting a byte at offset 100 only affects x.bin, so y.txt must still arrive.
            e.Dev.TestCorruptAtOffset = 100;
            var t = e.Send(dest, new[] { Write(Path.Combine(src, "x.bin"), data), Write(Path.Combine(src, "y.txt"), new byte[] { 1, 2 }) });
            e.Both(t, TState.Failed);
            Assert.Equal(1, t.FilesFailed);
            Assert.Contains("integrity", e.Pc.Find(t.Id).Error);
            Assert.True(File.Exists(Path.Combine(dest, "y.txt")));

            e.Dev.Retry(t.Id);
            e.Both(t, TState.Done);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dest, "x.bin")));
            // Retry resends only the failed file: had y.txt been sent again, the collision rule
            // would have created "y (1).txt".
            Assert.False(File.Exists(Path.Combine(dest, "y (1).txt")));
        }

        [Fact]
        public void Pause_resume_cancel_and_reject()
        {
            var e = new Engines("s");
            // At 6 MiB per second the 12 MiB file needs about two seconds, long enough to pause it
            // partway.
            e.Dev.LimitBytesPerSecond = () => 6 * MiB;
            string dest = T.Dir();
            var file = Write(Path.Combine(T.Dir(), "slow.bin"), Random(12 * MiB));

            var t = e.Send(dest, new[] { file });
            T.Until(() => t.State == TState.Running && t.DoneBytes > 0);
            e.Pc.Pause(t.Id);
            e.Both(t, TState.Paused);
            // Pause takes hold at a chunk boundary: a chunk already past the sender's pause gate
            // still lands, so the reading is taken once it has.
            Thread.Sleep(1500);
            // LiveBytes returns to zero once the in-flight chunk has landed, and only then is
            // DoneBytes stable enough to compare.
            T.Until(() => Interlocked.Read(ref t.LiveBytes) == 0);
            // DoneBytes is a long written by worker threads, so it is read through Interlocked to
            // get a whole value.
            long done = Interlocked.Read(ref t.DoneBytes);
            Assert.True(done < t.Total);
            Thread.Sleep(1500);
            Assert.Equal(done, Interlocked.Read(ref t.DoneBytes));
            e.Pc.Resume(t.Id);
            e.Both(t, TState.Done);

            string dest2 = T.Dir();
            var c = e.Send(dest2, new[] { file });
            // Cancelling once a partial file exists checks that cancel also deletes it: dest2 must
            // end up empty.
            T.Until(() => Directory.GetFiles(dest2, "*.pcspart-*").Length == 1);
            e.Pc.Cancel(c.Id);
            e.Both(c, TState.Cancelled);
            Assert.Empty(Directory.GetFiles(dest2));

            var r = e.Dev.SendPaths(new[] { file }, null);
            T.Until(() => e.Pc.Find(r.Id) != null);
            e.Pc.Reject(r.Id);
            T.Until(() => r.State == TState.Rejected);
            // The device sees this exact message when the PC declines.
            Assert.Equal("The other device declined.", r.Error);
        }

        [Fact]
        public void Browse_and_download_follow_the_device_rules()
        {
            string share = T.Dir();
            Write(Path.Combine(share, "f.txt"), new byte[] { 42 });
            Directory.CreateDirectory(Path.Combine(share, "sub"));
            var e = new Engines("b");
            e.Rules.roots.Add(share);
            e.Cut();
            var l = T.TlsLink(e.PcId);
            new Thread(() => e.Pc.RunConnection(l.pc, e.Rules.id)) { IsBackground = true }.Start();
            var raw = new RawPeer(l.device);
            Func<string, Dictionary<string, object>> browse = path => { raw.Send("browse", "req", path, "path", path); return raw.Next("listing"); };

            // Browsing the empty path lists the shared roots, which here is just the one share.
            Assert.Equal(share, ((Dictionary<string, object>)((object[])browse("")["items"]).Single())["p"]);
            Assert.Equal(new[] { "f.txt", "sub" }, ((object[])browse(share)["items"]).Select(x => (string)((Dictionary<string, object>)x)["n"]).OrderBy(x => x));
            // A folder outside the roots gets an error reply, not a listing.
            Assert.Equal("This folder cannot be opened.", browse(T.Dir())["err"]);
            Func<string, Dictionary<string, object>> pull = path => { raw.Send("pull", "req", "r1", "paths", new[] { path }); return raw.Next("pulled"); };
            // The browse right alone does not allow downloading.
            Assert.Equal(true, pull(Path.Combine(share, "f.txt"))["denied"]);

            // Download: asked each time unless the device has a standing permission.
            e.Rules.browse = false; e.Rules.download = true;
            // Rules are read on each request, so dropping browse takes effect on the same
            // connection.
            Assert.Equal(true, browse(share)["denied"]);
            var asked = new List<string>();
            e.Pc.ApprovePull = (name, what) => { asked.Add(name); return false; };
            Assert.Equal(true, pull(Path.Combine(share, "f.txt"))["denied"]);
            Assert.Equal(new[] { "Test device" }, asked);
            // A path outside the roots is denied without asking the owner, as the asked list stays
            // at one name.
            Assert.Equal(true, pull(Path.Combine(T.Dir(), "outside.txt"))["denied"]);
            e.Rules.standingTransfer = true;
            var id = (string)pull(Path.Combine(share, "f.txt"))["id"];
            // With standing permission the PC answers the pull with an id and then sends an offer.
            // The offer is tied back to the request "r1" and carries the manifest with that id.
            var offer = raw.Next("offer");
            Assert.Equal("r1", offer["pull"]);
            Assert.Equal(id, Wire.Json.Deserialize<Manifest>((string)offer["m"]).id);
            Assert.Single(asked);

            // The owner stops sharing the folder before the asker comes back: the download is over.
            l.cut();
            // Waiting for the worker to stop ensures the download is fully parked before the rules
            // change.
            T.Until(() => e.Pc.Find(id).State == TState.Interrupted && !e.Pc.Find(id).Worker);
            e.Rules.roots.Clear();
            var back = T.TlsLink(e.PcId);
            new Thread(() => e.Pc.RunConnection(back.pc, e.Rules.id)) { IsBackground = true }.Start();
            // The hello from a new raw peer is enough for the PC to take up the interrupted
            // download and check it against the current roots.
            new RawPeer(back.device);
            T.Until(() => e.Pc.Find(id).State != TState.Interrupted);
            // With the share no longer in the roots, the download is cancelled, not resumed.
            Assert.Equal(TState.Cancelled, e.Pc.Find(id).State);
        }
    }
}
