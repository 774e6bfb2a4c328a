/*
 * Settings pass from the user side to the elevated side in two steps. Write serializes an
 * ApplyPayload to JSON, encrypts it with DPAPI for the current user and saves it under a random
 * "apply-" name in the state directory. Run confirms the path lies inside that directory, Load
 * decrypts and validates the payload, and Apply commits it through the Store. Describe compares a
 * payload with the current StoreData to build a list of changes for the user. The rest holds the
 * remote room parse, a persisted escalating lock-out keyed by id, a rolling JSON-line log and
 * small session value holders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Security.Cryptography;

namespace PcStreamSecure
{
    /// <summary>
    /// Staged apply: settings are STAGED by the logged-in USER into a
    /// DPAPI-protected file under the state dir, then COMMITTED by the
    /// ELEVATED helper, which only accepts "apply-" files inside that dir.
    /// </summary>
    public static class SecurityApply
    {
        /// <summary>
        /// Keeps the staged file path and discards the hash of the written bytes.
        /// </summary>
        public static string Write(string stateDir, ApplyPayload p) { return Write(stateDir, p, out _); }

        public static string Write(string stateDir, ApplyPayload p, out string sha256)
        {
            // A fresh random part gives each staging its own file, and the "apply-" prefix is what
            // InState requires before anything is read back.
            string name = "apply-" + Sec.Hex(Sec.Random(8)) + ".dat";
            string file = Path.Combine(stateDir, name);
            byte[] plain = Encoding.UTF8.GetBytes(Sec.Json.Serialize(p));
            // With CurrentUser scope only the same user account can decrypt; Load also uses
            // CurrentUser, so the committing side must run under that user's profile.
            byte[] enc = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            // The hash covers the encrypted bytes, not the JSON, so it can be passed to Load as
            // expectSha256, which hashes the file before decrypting it.
            sha256 = Sec.Hex(Sec.Sha256(enc)).ToLowerInvariant();
            File.WriteAllBytes(file, enc);
            return file;
        }

        // elevated side: called with the file the user staged
        public static int Run(string file, string stateDir, Store store, bool secure)
        {
            // Return codes: 2 when the path is outside the state directory or lacks the prefix, 3
            // when Load rejects the file, otherwise Apply's result of 0 or 1.
            if (!InState(file, stateDir)) return 2;
            var p = Load(file, stateDir);
            if (p == null) return 3;
            return Apply(p, store, secure);
        }

        private static bool InState(string file, string stateDir)
        {
            try
            {
                string full = Path.GetFullPath(file);
                // The trailing separator stops a sibling such as "state2" from matching "state",
                // and GetFullPath resolves ".." so "state\..\other\apply-x" falls outside.
                string st = Path.GetFullPath(stateDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return full.StartsWith(st, StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileName(full).StartsWith("apply-");
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { return false; }
        }

        public static ApplyPayload Load(string file, string stateDir) { return Load(file, stateDir, null); }

        public static ApplyPayload Load(string file, string stateDir, string expectSha256)
        {
            try
            {
                if (!InState(file, stateDir)) return null;
                // The same resolved full path that InState just checked is the one read.
                byte[] enc = File.ReadAllBytes(Path.GetFullPath(file));
                // A null expected hash skips this check; a mismatch rejects the file before any
                // decryption.
                if (expectSha256 != null && !Sec.SameHex(Sec.Hex(Sec.Sha256(enc)), expectSha256)) return null;
                byte[] plain = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                var p = Sec.Json.Deserialize<ApplyPayload>(Encoding.UTF8.GetString(plain));
                // Accepts only version 1 with a policy and a device list where every device has a
                // 64-character id; an empty device list still passes.
                if (p == null || p.store == null || p.store.version != 1 || p.store.policy == null || p.store.devices == null
                    || p.store.devices.Any(x => x == null || x.id == null || x.id.Length != 64)) return null;
                return p;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is CryptographicException || e is ArgumentException || e is InvalidOperationException || e is NotSupportedException) { return null; }
        }

        public static int Apply(ApplyPayload p, Store store, bool secure)
        {
            try
            {
                // Steps run in this order and are not rolled back, so a failure on a later step
                // returns 1 while earlier saves stay on disk.
                if (secure) store.Secure();
                store.Save(p.store);
                // A null verifier leaves the stored password verifier as it is.
                if (p.verifier != null) store.SaveVerifier(p.verifier);
                if (p.deletePassword)
                {
                    // A missing password.dat is not an error; removal is skipped.
                    string pw = Path.Combine(store.Dir, "password.dat");
                    if (File.Exists(pw)) File.Delete(pw);
                }
                return 0;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is CryptographicException || e is ArgumentException || e is InvalidOperationException) { return 1; }
        }

        /// <summary>Human-readable list of what the staged settings change.</summary>
        public static List<string> Describe(StoreData before, ApplyPayload p)
        {
            var lines = new List<string>();
            // A null current state is compared as a new StoreData.
            var b = before ?? new StoreData();
            var a = p.store;
            // Builds a fixed-order rights summary, for example mouse and keyboard only gives
            // "mouse, keyboard" and no rights gives "view only"; comparing two summaries detects
            // any rights change.
            Func<Device, string> rights = d =>
            {
                var r = new List<string>();
                if (d.mouse) r.Add("mouse");
                if (d.keyboard) r.Add("keyboard");
                if (d.gamepad) r.Add("controller");
                if (d.send) r.Add("send files");
                if (d.download) r.Add("take files");
                if (d.browse) r.Add("browse folders");
                return r.Count == 0 ? "view only" : string.Join(", ", r);
            };
            Func<string, string> safe = s => Sec.Clean(s ?? "", 40);
            foreach (var d in a.devices.Where(x => !x.revoked))
            {
                // Matching is by id among non-revoked entries, so a device that was revoked before
                // and is active in the payload is reported as added.
                var old = b.devices.FirstOrDefault(x => Sec.SameHex(x.id, d.id) && !x.revoked);
                if (old == null) lines.Add("+ ADD the device \"" + safe(d.name) + "\" (" + rights(d) + ")");
                else
                {
                    if (rights(old) != rights(d)) lines.Add("* \"" + safe(d.name) + "\" may now: " + rights(d));
                    // Lists only newly granted folders, compared case-insensitively, so "C:\Data"
                    // versus "c:\data" is no change; removed folders produce no line.
                    var added = (d.roots ?? new List<string>()).Except(old.roots ?? new List<string>(), StringComparer.OrdinalIgnoreCase).ToList();
                    if (added.Count > 0) lines.Add("* \"" + safe(d.name) + "\" gets the folders: " + string.Join(", ", added.Select(r => Sec.Clean(r, 60))));
                    // Only switching standing transfer on is reported; switching it off adds no
                    // line.
                    if (old.standingTransfer != d.standingTransfer && d.standingTransfer) lines.Add("* \"" + safe(d.name) + "\" may send and take files without asking each time");
                }
            }
            // A device active before that is missing or revoked in the payload is reported as
            // removed.
            foreach (var d in b.devices.Where(x => !x.revoked))
                if (!a.devices.Any(x => Sec.SameHex(x.id, d.id) && !x.revoked)) lines.Add("- REMOVE the device \"" + safe(d.name) + "\"");
            if (p.verifier != null) lines.Add("* A NEW PASSWORD is set");
            if (p.deletePassword) lines.Add("* The password is REMOVED");
            if (b.policy.InternetOn() != a.policy.InternetOn())
                lines.Add(a.policy.InternetOn() ? "* Connections from OUTSIDE your home are ALLOWED" : "* Connections from outside your home are turned off");
            // Any change among these five policy fields yields one shared line.
            if (b.policy.maxSessionMinutes != a.policy.maxSessionMinutes
                || b.policy.idleMinutes != a.policy.idleMinutes || b.policy.allowedFromHour != a.policy.allowedFromHour
                || b.policy.allowedToHour != a.policy.allowedToHour || b.policy.reconnectSeconds != a.policy.reconnectSeconds)
                lines.Add("* Session limits or allowed hours change");
            return lines;
        }
    }

    /// <summary>Parsed view of remote.json; an invalid document is null, never a partial
    /// result.</summary>
    public sealed class RemoteRoom
    {
        public string Room = "";
        public string Stun = "";
        public List<string> Hosts = new List<string>();
        public List<string> Uris = new List<string>();

        public static RemoteRoom LoadDefault() { return Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCStreamHostRemote", "remote", "remote.json")); }

        public static RemoteRoom Load(string path)
        {
            try
            {
                var o = Sec.Json.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
                if (o == null) return null;
                var r = new RemoteRoom();
                foreach (string u in new[] { Frame.Str(o, "signallerUri") }.Concat(Frame.Str(o, "altSignallerUris").Split(',')))
                {
                    Match m = Regex.Match(u.Trim(), @"^wss://([a-z0-9.-]+)/ws/([0-9a-f]{64})$");
                    if (m.Success) { r.Room = m.Groups[2].Value; r.Hosts.Add(m.Groups[1].Value); r.Uris.Add(u.Trim()); }
                }
                Match sm = Regex.Match(Frame.Str(o, "stunServer"), @"^stun://([a-z0-9.-]+:[0-9]+)$");
                if (sm.Success) r.Stun = sm.Groups[1].Value;
                // The file counts as invalid unless at least one URI passed the pattern.
                return r.Uris.Count > 0 ? r : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException) { return null; }
        }
    }

    /// <summary>
    /// Escalating lock-out for the password (and other matching) gate.
    /// Per-device counter plus a global one across all ids: switching
    /// identity buys nothing. State survives restarts in a small file.
    /// Indexed by device id.
    /// </summary>
    public sealed class RateLimiter
    {
        public const string All = "*";
        /// <summary>
        /// The first three failures on an id set no wait; the "*" entry counts failures across
        /// every id in the same map.
        /// </summary>
        public const int FreeTries = 3;
        public const int BaseSeconds = 5;
        public const int MaxSeconds = 3600;
        public const int GlobalLimit = 20;
        public const int GlobalLockSeconds = 300;
        public const int HardLimit = 10;

        private readonly string path;
        private readonly Func<DateTime> utc;
        private readonly object gate = new object();
        private Dictionary<string, Entry> map = new Dictionary<string, Entry>();

        public RateLimiter(string path, Func<DateTime> utc)
        {
            this.path = path;
            this.utc = utc;
            // A missing file starts empty, and JSON that yields null keeps the empty map.
            if (File.Exists(path))
            {
                try { map = Sec.Json.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path)) ?? map; }
                catch (ArgumentException) { Corrupt(); } catch (InvalidOperationException) { Corrupt(); }
            }
        }

        // A damaged file must not hand an attacker an instant
        // all-clear: treat it as freshly locked instead.
        private void Corrupt()
        {
            // Sets the global entry to the full failure count with a 300-second wait from now.
            map = new Dictionary<string, Entry> { { All, new Entry { fails = GlobalLimit, until = utc().AddSeconds(GlobalLockSeconds).ToString("o") } } };
        }

        private void Persist()
        {
            // Writes are best effort: on IO or access errors the state lives only in memory until
            // a later write succeeds.
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, Sec.Json.Serialize(map)); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private int Left(string k)
        {
            Entry e; DateTime t;
            // A missing entry or an unparsable until value, such as the default empty string,
            // means no wait.
            if (!map.TryGetValue(k, out e) || !DateTime.TryParse(e.until, null, System.Globalization.DateTimeStyles.RoundtripKind, out t)) return 0;
            // Rounds up, so 0.2 seconds left reports 1.
            return Math.Max(0, (int)Math.Ceiling((t - utc()).TotalSeconds));
        }

        public int Wait(string device)
        {
            // The caller waits for whichever is longer, the device's own lock or the global one.
            lock (gate) return Math.Max(Left(device), Left(All));
        }

        public bool Blocked(string device)
        {
            // The blocked flag is set only by Fail and disappears only when Reset or ResetAll
            // removes the entry; Wait does not look at it.
            lock (gate) { Entry e; return map.TryGetValue(device, out e) && e.blocked; }
        }

        public string[] BlockedDevices()
        {
            lock (gate) return map.Where(x => x.Value.blocked).Select(x => x.Key).ToArray();
        }

        public void Fail(string device)
        {
            lock (gate)
            {
                Entry e;
                if (!map.TryGetValue(device, out e)) map[device] = e = new Entry();
                e.fails++;
                if (e.fails > FreeTries)
                {
                    // Doubles from 5 seconds: failure 4 waits 5s, 5 waits 10s, 10 waits 320s, 13
                    // waits 2560s, and 14 onward is capped at 3600s; the exponent cap keeps Pow
                    // finite.
                    double secs = BaseSeconds * Math.Pow(2, Math.Min(GlobalLimit, e.fails - FreeTries - 1));
                    e.until = utc().AddSeconds(Math.Min(MaxSeconds, secs)).ToString("o");
                }
                // At the tenth failure the id is blocked regardless of time until it is reset.
                if (e.fails >= HardLimit) e.blocked = true;
                Entry all;
                if (!map.TryGetValue(All, out all)) map[All] = all = new Entry();
                all.fails++;
                // After 20 failures across all ids everyone waits 300 seconds; the counter then
                // drops to 10, so ten more failures trigger the next global lock.
                if (all.fails >= GlobalLimit)
                {
                    all.until = utc().AddSeconds(GlobalLockSeconds).ToString("o");
                    // back off all at once, without firing again and again
                    all.fails = HardLimit;
                }
                // Every failure is saved at once so a restart keeps the counts.
                Persist();
            }
        }

        /// <summary>
        /// Clears only this id; the global entry and its wait remain.
        /// </summary>
        public void Reset(string device) { lock (gate) { map.Remove(device); Persist(); } }
        public void ResetAll() { lock (gate) { map.Clear(); Persist(); } }

        private sealed class Entry { public int fails; public bool blocked; public string until = ""; }
    }

    /// <summary>
    /// Append-only activity log for the host, one json line per event;
    /// a file that grows too big is rolled over to a single ".1" file.
    /// </summary>
    public sealed class Audit
    {
        private readonly string path;
        private readonly long maxBytes;
        private readonly Func<DateTime> utc;
        private readonly object gate = new object();

        public Audit(string path, Func<DateTime> utc, long maxBytes = 2 * 1024 * 1024)
        { this.path = path; this.utc = utc; this.maxBytes = maxBytes; }

        public void Add(string ev, string device = "", string detail = "")
        {
            try
            {
                lock (gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var fi = new FileInfo(path);
                    // Rollover happens before appending and deletes any older ".1" file, so at
                    // most one old file exists and the live file can exceed maxBytes by one line.
                    if (fi.Exists && fi.Length > maxBytes)
                    {
                        string old = path + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    // Device and detail pass through Sec.Clean with limits of 64 and 300.
                    var e = new Dictionary<string, object>
                    {
                        { "utc", utc().ToString("o") }, { "event", ev },
                        { "device", Sec.Clean(device, 64) }, { "detail", Sec.Clean(detail, 300) }
                    };
                    // Each event is one newline-terminated JSON object.
                    File.AppendAllText(path, Sec.Json.Serialize(e) + "\n", Encoding.UTF8);
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>Last lines, for display. Never a security decision.</summary>
        public string[] Read(int last)
        {
            // Returns at most the last lines requested, or all lines if fewer exist; a missing
            // file raises an IOException and yields an empty array.
            try { lock (gate) { var all = File.ReadAllLines(path); return all.Skip(Math.Max(0, all.Length - last)).ToArray(); } }
            catch (IOException) { return new string[0]; } catch (UnauthorizedAccessException) { return new string[0]; }
        }
    }

    /// <summary>
    /// What a session lets through, sent as a single policy line.
    /// </summary>
    public struct EnginePermissions
    {
        public bool Mouse;
        public bool Keyboard;
        public bool Gamepad;
        /// <summary>
        /// All flags false, so Line gives "policy 0 0 0"; Mouse alone gives "policy 1 0 0".
        /// </summary>
        public static readonly EnginePermissions None = new EnginePermissions();

        // mouse/keyboard/gamepad, as 1/0 words
        public string Line() { return "policy " + (Mouse ? 1 : 0) + " " + (Keyboard ? 1 : 0) + " " + (Gamepad ? 1 : 0); }
    }

    /// <summary>
    /// Plain holder of one session's state with public fields and no behaviour.
    /// </summary>
    public sealed class SessionInfo
    {
        public string DeviceId = "";
        public string DeviceName = "";
        public DateTime StartedUtc;
        public long SecondsLeft;
        public string Network = "";
        public bool Streaming;
    }
}
