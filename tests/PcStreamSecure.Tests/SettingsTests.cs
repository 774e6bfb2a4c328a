/*
 * Checks the staged-settings path and its helpers. SecurityApply.Write stages a payload and
 * reports its hash, Load reads it back, and Run commits it to a Store. Run is expected to refuse
 * files that lie outside the state folder or have changed since staging. The tests also cover
 * Describe's plain-language summary of a change, Policy's allowed hours, a RateLimiter that
 * persists failures in a file, and an Audit log that rolls over at a size limit.
 */
using System;
using System.IO;
using System.Linq;
using PcStreamSecure;
using Xunit;

namespace PcStreamSecure.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Wraps the given devices in a fresh StoreData so every test starts from a store with just
        /// those devices and default policy.
        /// </summary>
        static ApplyPayload Payload(params Device[] devices)
        {
            var d = new StoreData();
            d.devices.AddRange(devices);
            return new ApplyPayload { store = d };
        }

        [Fact]
        public void Staged_settings_are_committed_by_Run()
        {
            string state = T.Dir();
            var store = new Store(Path.Combine(state, "store"));
            var p = Payload(T.Rights(new string('a', 64), "mk"));
            p.verifier = Password.MakeVerifier("pw");
            string sha;
            // Write names the staged file "apply-…" and hands back its hash, and Load only returns
            // the payload when the hash still matches.
            string file = SecurityApply.Write(state, p, out sha);
            Assert.StartsWith("apply-", Path.GetFileName(file));
            Assert.NotNull(SecurityApply.Load(file, state, sha));

            // The epoch is read before Run so the test can check that one commit raises it by
            // exactly one.
            long epoch = store.Load().epoch;
            // Run returns 0 when the payload is committed: devices, epoch and password verifier
            // all land in the store.
            Assert.Equal(0, SecurityApply.Run(file, state, store, true));
            var now = store.Load();
            Assert.Equal("Test device", now.devices.Single().name);
            Assert.Equal(epoch + 1, now.epoch);
            Assert.Equal(p.verifier.v, store.LoadVerifier().v);

            // Removing the password deletes password.dat.
            Assert.Equal(0, SecurityApply.Run(SecurityApply.Write(state, new ApplyPayload { store = now, deletePassword = true }), state, store, false));
            Assert.Null(store.LoadVerifier());
        }

        [Fact]
        public void Staged_settings_from_elsewhere_or_changed_are_refused()
        {
            string state = T.Dir();
            var store = new Store(Path.Combine(state, "store"));
            string sha;
            string file = SecurityApply.Write(state, Payload(T.Rights(new string('b', 64), "m")), out sha);

            // Outside the state folder, and a sibling that only starts with its name.
            string outside = T.Dir();
            File.Copy(file, Path.Combine(outside, Path.GetFileName(file)));
            // A copy outside the state folder is refused with 2, even though its bytes and hash
            // are intact.
            Assert.Equal(2, SecurityApply.Run(Path.Combine(outside, Path.GetFileName(file)), state, store, false));
            // "state2" starts with the same characters as the state folder, so a plain
            // string-prefix check would wrongly accept it; it must also be refused with 2.
            Directory.CreateDirectory(state + "2");
            File.Copy(file, Path.Combine(state + "2", Path.GetFileName(file)));
            Assert.Equal(2, SecurityApply.Run(Path.Combine(state + "2", Path.GetFileName(file)), state, store, false));

            // A byte changed after staging: the hash no longer fits, and the bytes no longer decrypt.
            var b = File.ReadAllBytes(file);
            // Flipping one bit of the last byte is enough to break both the hash and decryption.
            b[b.Length - 1] ^= 1;
            File.WriteAllBytes(file, b);
            Assert.Null(SecurityApply.Load(file, state, sha));
            // A payload that cannot be loaded is refused with 3, which is distinct from the 2
            // returned for a wrong location.
            Assert.Equal(3, SecurityApply.Run(file, state, store, false));

            // One device with a bad id spoils the whole payload.
            Assert.Equal(3, SecurityApply.Run(SecurityApply.Write(state, Payload(T.Rights(new string('c', 64), "m"), T.Rights("short", "m"))), state, store, false));
            // The device with the valid id was not committed either, so the check covers the whole
            // payload before anything is written.
            Assert.Empty(store.Load().devices);
        }

        [Fact]
        public void Describe_lists_what_the_settings_change()
        {
            var before = new StoreData();
            before.devices.Add(T.Rights(new string('a', 64), "m"));
            before.devices.Add(new Device { id = new string('b', 64), name = "Old\tTablet" });
            // Across the two sides, "a" gains rights, a folder and standing transfer, "b"
            // disappears and "c" is new, so each kind of summary line appears once.
            var after = Payload(T.Rights(new string('a', 64), "mks"), new Device { id = new string('c', 64), name = "Laptop" });
            after.store.devices[0].roots.Add("/srv/share");
            after.store.devices[0].standingTransfer = true;
            after.store.policy.internet = true;
            after.store.policy.idleMinutes = 10;
            after.verifier = new Verifier();
            // Lines come in a fixed order: changed rights, folders and standing permission per
            // device, then added and removed devices, then password, internet access and limits.
            // The tab in "Old\tTablet" is printed as a space, and a device with no rights shows as
            // view only.
            Assert.Equal(new[]
            {
                "* \"Test device\" may now: mouse, keyboard, send files",
                "* \"Test device\" gets the folders: /srv/share",
                "* \"Test device\" may send and take files without asking each time",
                "+ ADD the device \"Laptop\" (view only)",
                "- REMOVE the device \"Old Tablet\"",
                "* A NEW PASSWORD is set",
                "* Connections from OUTSIDE your home are ALLOWED",
                "* Session limits or allowed hours change",
            }, SecurityApply.Describe(before, after));
        }

        [Fact]
        public void Allowed_hours_wrap_past_midnight()
        {
            // A start hour later than the end hour wraps past midnight, so 23:00 and 05:59 fall
            // inside the window and 06:00, the end hour itself, falls outside.
            var p = new Policy { allowedFromHour = 22, allowedToHour = 6 };
            Assert.True(p.AllowedNow(new DateTime(2026, 1, 1, 23, 0, 0)));
            Assert.True(p.AllowedNow(new DateTime(2026, 1, 1, 5, 59, 0)));
            Assert.False(p.AllowedNow(new DateTime(2026, 1, 1, 6, 0, 0)));
            // With equal start and end hours the window does not restrict anything, so 06:00
            // becomes allowed.
            p.allowedToHour = 22;
            Assert.True(p.AllowedNow(new DateTime(2026, 1, 1, 6, 0, 0)));
        }

        [Fact]
        public void The_rate_limiter_survives_a_restart_and_distrusts_a_damaged_file()
        {
            string file = Path.Combine(T.Dir(), "attempts.json");
            var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var r = new RateLimiter(file, () => now);
            for (int i = 0; i < 5; i++) r.Fail("dev");
            // Five failures for "dev" yield a wait of 10, and a new limiter reading the same file
            // sees it too, so the count outlives the instance.
            Assert.Equal(10, new RateLimiter(file, () => now).Wait("dev"));
            // Failures are kept per device, so "other" still has no wait.
            Assert.Equal(0, r.Wait("other"));

            // Twenty failures across devices lock everyone out.
            for (int i = 0; i < 15; i++) r.Fail("dev" + i);
            // 5 failures for "dev" plus 15 for others make 20, which locks out even "other", a
            // device that never failed.
            Assert.Equal(RateLimiter.GlobalLockSeconds, r.Wait("other"));

            File.WriteAllText(file, "{not json");
            // A file that cannot be parsed is treated as the worst case, so any device gets the
            // global lock.
            Assert.Equal(RateLimiter.GlobalLockSeconds, new RateLimiter(file, () => now).Wait("anyone"));
        }

        [Fact]
        public void The_audit_log_rolls_over_to_one_old_file()
        {
            string file = Path.Combine(T.Dir(), "activity.jsonl");
            // The small limit of 200 forces the log to roll over within twelve entries.
            var audit = new Audit(file, () => DateTime.UtcNow, 200);
            for (int i = 0; i < 12; i++) audit.Add("event-" + i, "dev", "line\nbreak");
            // Only "activity.jsonl.1" is expected; older entries beyond that one old file are not
            // kept.
            Assert.True(File.Exists(file + ".1"));
            var last = audit.Read(1).Single();
            Assert.Contains("event-11", last);
            // The newline in the detail text is stored as a space, which keeps one entry per line
            // in the .jsonl file.
            Assert.Contains("line break", last);
            // The live file stays small after twelve entries because rollover keeps moving old
            // entries out.
            Assert.True(new FileInfo(file).Length < 600);
        }
    }
}
