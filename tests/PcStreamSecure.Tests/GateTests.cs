/*
 * Drives a test PC's gate through pairing, sign-in, resume and the rules that end a session, over
 * real tunnels opened with DeviceDial and Tunnel. Each test builds a Pc: new for one that knows no
 * device, and Pc.Paired for one that already holds this device with the given rights and policy.
 * It then moves the PC's clocks Utc and Mono or changes its stored settings through Commit.
 * Results are read from the reason in a thrown Refused or from what the gate reports through
 * Current, PendingDevices and Audit. T.Until polls a condition, so checks that follow a background
 * change wait for it instead of guessing a delay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PcStreamSecure;
using Xunit;

namespace PcStreamSecure.Tests
{
    public class GateTests
    {
        /// <summary>
        /// Gives the gate the hex SHA-256 of the code's UTF-8 bytes together with its expiry, while
        /// the devices below send the plain code to Tunnel.Pair.
        /// </summary>
        static void SetCode(Pc pc, string code, DateTime until)
        {
            pc.Gate.SetPairCode(Sec.Hex(Sec.Sha256(Encoding.UTF8.GetBytes(code))), until);
        }

        /// <summary>
        /// Dials the PC, tries to pair with the given code and returns the refusal; the test fails
        /// if pairing succeeds or throws anything else. The dialed handle is shut in finally, so no
        /// try leaves an open tunnel behind.
        /// </summary>
        static Refused PairRefused(Pc pc, string code)
        {
            bool lan;
            var h = DeviceDial.Open(pc.Config, out lan);
            try { return Assert.Throws<Refused>(() => Tunnel.Pair(h.Stream, code, "Phone")); }
            finally { h.Shut(); }
        }

        [Fact]
        public void A_device_pairs_once_the_owner_approves_it()
        {
            using (var pc = new Pc())
            {
                pc.Gate.PcName = "Den PC";
                SetCode(pc, "7391", pc.Utc.AddMinutes(5));
                // A wrong code is refused with the same reason as a missing or expired one.
                Assert.Equal("pairing-code", PairRefused(pc, "0000").Why);

                bool lan;
                var h = DeviceDial.Open(pc.Config, out lan);
                // The config points at the PC on this machine, so the dial is reported as a LAN
                // one.
                Assert.True(lan);
                var cfg = pc.Config;
                // Pairing runs on its own task because it blocks until the owner decides; cfg is
                // handed in so the PC name learned from the pairing can be read from it
                // afterwards.
                var pairing = Task.Run(() => Tunnel.Pair(h.Stream, "7391", "Phone", cfg));
                string pending = null;
                // Waits for the gate to write the pending request, a JSON object carrying the
                // device's id and the name it sent.
                T.Until(() => (pending = pc.Gate.PendingDevices().FirstOrDefault()) != null);
                var d = (Dictionary<string, object>)Sec.Json.DeserializeObject(pending);
                Assert.Equal(T.DeviceId(), d["id"]);
                Assert.Equal("Phone", d["name"]);

                // The owner takes longer than a handshake may.
                System.Threading.Thread.Sleep((Gate.HandshakeSeconds + 1) * 1000);
                // Approval is the owner adding the device to the stored list with rights, and the
                // pairing task still completes even though more than HandshakeSeconds have passed.
                pc.Commit(s => s.devices.Add(T.Rights((string)d["id"], "mk")));
                Assert.True(pairing.Wait(10000));
                Assert.Equal("Den PC", cfg.name);
                // The gate sends "paired" before it deletes the pending file.
                T.Until(() => !pc.Gate.PendingDevices().Any(), what: "pending list emptied");
            }
        }

        [Fact]
        public void Pairing_codes_follow_their_rules()
        {
            using (var pc = new Pc())
            {
                // None set, and one that has expired.
                Assert.Equal("pairing-code", PairRefused(pc, "").Why);
                // An expiry one second in the past already counts as expired.
                SetCode(pc, "1111", pc.Utc.AddSeconds(-1));
                Assert.Equal("pairing-code", PairRefused(pc, "1111").Why);

                // Five wrong codes stop all pairing until a new code is set.
                SetCode(pc, "2222", pc.Utc.AddMinutes(5));
                // Each of the five wrong tries is refused as a plain pairing-code failure; the
                // sixth try hits the lockout, and the right code does not lift it.
                for (int i = 0; i < 5; i++) Assert.Equal("pairing-code", PairRefused(pc, "9999").Why);
                Assert.Equal("too-many-pairing-attempts", PairRefused(pc, "2222").Why);
                // Setting a fresh code clears the lockout.
                SetCode(pc, "3333", pc.Utc.AddMinutes(5));

                // The owner refuses by deleting the pending file.
                bool lan;
                var h = DeviceDial.Open(pc.Config, out lan);
                var pairing = Task.Run(() => Tunnel.Pair(h.Stream, "3333", "Phone"));
                // A length of 1 means exactly this one request is pending.
                T.Until(() => pc.Gate.PendingDevices().Length == 1);
                foreach (var f in Directory.GetFiles(Path.Combine(pc.Dir, "pending"))) File.Delete(f);
                // The refusal is thrown inside the task, so it arrives wrapped in an
                // AggregateException.
                var e = Assert.Throws<AggregateException>(() => pairing.Wait(10000));
                Assert.Equal("owner-did-not-approve", ((Refused)e.InnerException).Why);
                // The code was spent before the owner decided.
                Assert.Equal("pairing-code", PairRefused(pc, "3333").Why);
            }
        }

        [Fact]
        public void A_paired_device_signs_in_and_resumes_with_its_ticket()
        {
            using (var pc = Pc.Paired("mgs", p => p.reconnectSeconds = 30))
            {
                var t = pc.Login();
                // The rights string mgs yields mouse, gamepad and send, and none of keyboard,
                // download or browse.
                Assert.True(t.Mouse && t.Gamepad && t.Send);
                Assert.False(t.Keyboard || t.Download || t.Browse);
                // The ticket is 64 characters, and ReconnectSeconds echoes the 30 the policy set.
                Assert.Equal(64, t.Ticket.Length);
                Assert.Equal(30, t.ReconnectSeconds);
                Assert.Equal(-1, t.Seconds);
                Assert.Equal("Test device", pc.Gate.Current().DeviceName);

                // The tunnel is lost; the session waits for the ticket.
                t.S.Close();
                // The audit log's latest five lines show that the gate noticed the drop before the
                // resume is tried.
                T.Until(() => pc.Gate.Audit.Read(5).Any(l => l.Contains("session-interrupted")));
                bool lan;
                var h = DeviceDial.Open(pc.Config, out lan);
                // Resuming needs only the ticket on a fresh dial and hands back a new ticket.
                var again = Tunnel.Resume(h.Stream, t.Ticket);
                Assert.NotEqual(t.Ticket, again.Ticket);
                Assert.NotNull(pc.Gate.Current());

                // A spent ticket is refused.
                h = DeviceDial.Open(pc.Config, out lan);
                // The first ticket has already been used once, so a second resume with it fails
                // with the reason ticket.
                Assert.Equal("ticket", Assert.Throws<Refused>(() => Tunnel.Resume(h.Stream, t.Ticket)).Why);
            }
        }

        [Fact]
        public void Tunnel_Secure_reaches_the_gate_with_the_same_identity()
        {
            using (var pc = Pc.Paired("k"))
            {
                var tcp = new TcpClient();
                tcp.Connect(IPAddress.Loopback, pc.Port);
                // Secure takes the device identity and the PC id it expects; Login then needs the
                // device id, the same PC id and a callback that supplies the password.
                var ssl = Tunnel.Secure(tcp.GetStream(), Identity.LoadOrCreate(DeviceConfig.IdentityFile), pc.Id.Id);
                var t = Tunnel.Login(ssl, T.DeviceId(), pc.Id.Id, () => "secret");
                Assert.True(t.Keyboard);

                // Pinned: another PC's id is not accepted.
                var other = new TcpClient();
                other.Connect(IPAddress.Loopback, pc.Port);
                // Any 64-character id other than the PC's makes Secure throw, so the device only
                // talks to the PC it pinned.
                Assert.ThrowsAny<Exception>(() => Tunnel.Secure(other.GetStream(), Identity.LoadOrCreate(DeviceConfig.IdentityFile), new string('a', 64)));
            }
        }

        [Fact]
        public void Wrong_passwords_are_refused_then_slowed_then_blocked()
        {
            using (var pc = Pc.Paired("m"))
            {
                // The first three wrong passwords are refused plainly. The fourth reports
                // password:5, and from then on even the right password is refused with wait:5
                // until the clock moves on.
                for (int i = 0; i < 3; i++) Assert.Equal("password", Assert.Throws<Refused>(() => pc.Login("wrong")).Why);
                Assert.Equal("password:5", Assert.Throws<Refused>(() => pc.Login("wrong")).Why);
                // Even the right password waits its turn.
                Assert.Equal("wait:5", Assert.Throws<Refused>(() => pc.Login()).Why);
                // Six seconds is past that wait, so the next sign-in succeeds.
                pc.Utc = pc.Utc.AddSeconds(6);
                Assert.NotNull(pc.Login());

                // Ten wrong tries spaced two hours apart on the test clock still end with the
                // device blocked, and the right password is refused too.
                for (int i = 0; i < 10; i++) { Assert.Throws<Refused>(() => pc.Login("wrong")); pc.Utc = pc.Utc.AddHours(2); }
                Assert.Equal("blocked", Assert.Throws<Refused>(() => pc.Login()).Why);
            }
        }

        [Fact]
        public void Without_a_password_or_a_pairing_nobody_signs_in()
        {
            using (var pc = new Pc())
            {
                string me = T.DeviceId();
                // A device that is not in the stored list is refused before any password is asked
                // for.
                Assert.Equal("unknown-or-revoked-device", Assert.Throws<Refused>(() => pc.Login()).Why);
                pc.Commit(d => d.devices.Add(T.Rights(me, "m")));
                // The gate picks up the committed list in the background, so the test waits until
                // it finds the device.
                T.Until(() => pc.Gate.FindDevice(me) != null);
                // A device that is known but has no stored password verifier is still refused.
                Assert.Equal("no-password-set", Assert.Throws<Refused>(() => pc.Login()).Why);
            }
        }

        /// <summary>
        /// Reads frames from the session's stream until one of type ended arrives and returns its
        /// reason. Other frames are skipped, and the loop ends only at that frame or a read error.
        /// </summary>
        static string EndedBy(Tunnel t)
        {
            while (true)
            {
                var f = Frame.Read(t.S);
                if (Frame.Str(f, "t") == "ended") return Frame.Str(f, "why");
            }
        }

        [Fact]
        public void The_gate_ends_a_session_by_its_rules()
        {
            // Each case holds the expected reason, an optional policy change passed to Pc.Paired,
            // and the action that should end the session.
            var cases = new List<(string why, Action<Policy> policy, Action<Pc, string> change)>
            {
                ("revoked", null, (pc, me) => pc.Commit(d => d.devices[0].revoked = true)),
                ("credentials-changed", null, (pc, me) => pc.Commit(d => { }, Password.MakeVerifier("new one"))),
                ("deadline", p => p.maxSessionMinutes = 1, (pc, me) => pc.Mono += 60000),
                ("idle", p => p.idleMinutes = 2, (pc, me) => pc.Mono += 120001),
                ("outside-allowed-hours", p => { p.allowedFromHour = 8; p.allowedToHour = 18; }, (pc, me) => pc.Utc = pc.Utc.AddHours(7)),
                ("owner-disconnect", null, (pc, me) => pc.Gate.DisconnectAll()),
            };
            foreach (var c in cases)
                using (var pc = Pc.Paired("m", c.policy))
                {
                    var t = pc.Login();
                    // Not yet: nothing has changed.
                    System.Threading.Thread.Sleep(300);
                    Assert.NotNull(pc.Gate.Current());
                    // Mono moves in milliseconds: 60000 meets the one-minute deadline and 120001
                    // is one past two idle minutes. The seven-hour step relies on the starting Utc
                    // lying inside the 8-to-18 window and the later time outside it.
                    c.change(pc, T.DeviceId());
                    Assert.Equal(c.why, EndedBy(t));
                    // Once the end frame has been sent, the gate holds no current session.
                    Assert.Null(pc.Gate.Current());
                }
        }

        [Fact]
        public void A_lost_tunnel_ends_when_the_reconnect_window_is_over()
        {
            using (var pc = Pc.Paired("m", p => p.reconnectSeconds = 30))
            {
                // Closing the device's stream drops the tunnel without ending the session.
                pc.Login().S.Close();
                T.Until(() => pc.Gate.Audit.Read(5).Any(l => l.Contains("session-interrupted")));
                // 29 seconds in, still inside the 30-second window, the session must survive the
                // 400 ms the gate is given to check.
                pc.Mono += 29000;
                System.Threading.Thread.Sleep(400);
                Assert.NotNull(pc.Gate.Current());
                // Two more seconds make 31, past the window, so the gate ends the session and logs
                // the reason.
                pc.Mono += 2000;
                T.Until(() => pc.Gate.Current() == null);
                Assert.Contains(pc.Gate.Audit.Read(5), l => l.Contains("reconnect-window-over"));
            }
        }

        [Fact]
        public void While_the_owner_changes_security_no_session_starts()
        {
            using (var pc = Pc.Paired("m"))
            {
                // Unlocking succeeds while no session is live, and while security stays unlocked
                // every sign-in is refused.
                Assert.True(pc.Gate.TryUnlockSecurity());
                Assert.Equal("owner-changing-security", Assert.Throws<Refused>(() => pc.Login()).Why);
                // Locking again lets sign-in go ahead.
                pc.Gate.LockSecurity();
                pc.Login();
                // Not while a session is live.
                Assert.False(pc.Gate.TryUnlockSecurity());
            }
        }

        [Fact]
        public void Status_tells_a_paired_device_what_the_PC_is_doing()
        {
            using (var pc = Pc.Paired("m", p => { p.allowedFromHour = 8; p.allowedToHour = 18; }))
            {
                // Status reports the shared program's name, whether the PC is busy, and whether
                // now falls inside the allowed hours.
                pc.Gate.SharedProgram = "Desktop";
                Func<Dictionary<string, object>> ask = () =>
                {
                    bool lan;
                    var h = DeviceDial.Open(pc.Config, out lan);
                    // A hello frame with mode status asks for a single status frame instead of a
                    // session.
                    Frame.Write(h.Stream, new object(), Frame.Msg("hello", "v", 1, "mode", "status"));
                    return Frame.Read(h.Stream);
                };
                var s = ask();
                Assert.Equal("status", s["t"]);
                Assert.Equal(false, s["busy"]);
                Assert.Equal(true, s["allowed"]);
                Assert.Equal("Desktop", s["program"]);
                // At most one answer a second.
                Assert.Equal("slow", ask()["why"]);
                // Moving the test clock one second lets the next status through; it moves again
                // after the sign-in so that the third ask is not answered slow.
                pc.Mono += 1000;
                pc.Login();
                pc.Mono += 1000;
                s = ask();
                // With this device holding the session, status marks the session as mine.
                Assert.Equal(true, s["mine"]);
            }
        }
    }
}
