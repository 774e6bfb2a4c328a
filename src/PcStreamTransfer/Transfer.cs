/*
 * Holds the state of one file offer, incoming or outgoing, as public mutable fields that the
 * transfer engine's threads share. It also defines a meter that turns a running byte count into a
 * rate. Shared values are kept in step by four means: counters through Interlocked, flags through
 * volatile, per-file outcomes in concurrent dictionaries, and the offer's answer and the pause
 * point in ManualResetEventSlim. Totals and the shown progress are worked out on each call from
 * the manifest and the counters, not stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace PcStreamTransfer
{
    /// <summary>One offer, sent or received, and everything the engine knows of it.</summary>
    public sealed class Transfer
    {
        public string Id = "";
        public Manifest M = new Manifest();
        public bool Outgoing;
        public string[] Sources;
        /// <summary>
        /// volatile, so a state that one thread writes is seen by the other threads without a lock.
        /// </summary>
        public volatile TState State = TState.Waiting;
        public string Dest = "", Error = "", Note = "";
        public string TargetDevice = "", FromDevice = "";
        public bool Pulled;
        public string PullReq = "";
        public int Resumes;
        public volatile bool Worker;

        public HashSet<int> DoneFiles = new HashSet<int>();
        public readonly ConcurrentDictionary<int, bool> Results = new ConcurrentDictionary<int, bool>();
        public readonly ConcurrentDictionary<int, bool> Aborted = new ConcurrentDictionary<int, bool>();
        public readonly ConcurrentDictionary<int, string> Finals = new ConcurrentDictionary<int, string>();

        // The other side's answer to an offer, and the pause gate a sender waits on.
        public readonly ManualResetEventSlim Answer = new ManualResetEventSlim(false);
        public volatile Dictionary<string, object> Reply;
        /// <summary>
        /// It starts set, so a sender passes straight through until the gate is reset to pause it.
        /// </summary>
        public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
        /// <summary>
        /// A cancelled source cannot be reset; because the field is not readonly, a fresh source
        /// can take its place.
        /// </summary>
        public CancellationTokenSource Cts = new CancellationTokenSource();

        public long DoneBytes, LiveBytes, ChunkBytesSent, ChunkBytesReceived;
        public long RunStart, RunBytes;
        public int FilesOk, FilesFailed;

        // The file being received: its part file, hash sidecar, index and position.
        public FileStream Part, Side;
        public int Cur = -1;
        public long Pos;
        public string CurPart = "";
        public int ChunksSinceCheck;

        public long Total { get { return M.files.Sum(f => f.s); } }
        public int FileCount { get { return M.files.Count; } }
        /// <summary>
        /// Finished bytes plus the bytes of files still moving, e.g. 1000 + 250 shows 1250; the two
        /// reads are separate, so they are not one snapshot.
        /// </summary>
        public long Shown { get { return Interlocked.Read(ref DoneBytes) + Interlocked.Read(ref LiveBytes); } }
    }

    /// <summary>Bytes a second over the last few seconds.</summary>
    public sealed class SpeedMeter
    {
        const double Window = 3.0;
        readonly Queue<KeyValuePair<double, long>> samples = new Queue<KeyValuePair<double, long>>();

        /// <summary>
        /// Each call records (seconds, total bytes) and measures against the oldest sample still
        /// kept. Samples older than Window are dropped, but never below two, so a caller that calls
        /// slowly still gets a rate over its last interval.
        /// </summary>
        public double Rate(long bytesSoFar)
        {
            // Stopwatch ticks divided by the frequency give monotonic seconds that ignore changes
            // to the wall clock.
            double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            samples.Enqueue(new KeyValuePair<double, long>(now, bytesSoFar));
            while (samples.Count > 2 && now - samples.Peek().Key > Window) samples.Dequeue();
            var first = samples.Peek();
            double secs = now - first.Key;
            // If the oldest sample is 2 s old at 1,000,000 bytes and the total is now 7,000,000,
            // the rate is 3,000,000 bytes a second. The first call has only its own sample, so
            // secs is 0 and the rate is 0; a total that went down also gives 0.
            return secs > 0 ? Math.Max(0, bytesSoFar - first.Value) / secs : 0;
        }

        public void Reset() { samples.Clear(); }
    }
}
