using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PcStreamSecure;
using PcStreamTransfer;
using Xunit;

// Several tests listen on the file link's fixed port and on 443: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcStreamSecure.Tests
{
    static class T
    {
        static readonly string root = Path.Combine(Path.GetTempPath(), "pcstream-tests-" + Environment.ProcessId);

        // This process is the device of the in-process tests: its identity lives under its own data folder.
        [ModuleInitializer]
        internal static void Init() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir()); }

        public static string Dir()
        {
            string d = Path.Combine(root, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Until(Func<bool> ok, int ms = 15000, string what = "condition")
        {
            var sw = Stopwatch.StartNew();
            while (!ok()) { if (sw.ElapsedMilliseconds > ms) throw new TimeoutException(what); Thread.Sleep(50); }
        }

        public static string DeviceId()
        {
            Identity.LoadOrCreate(DeviceConfig.IdentityFile);
            return BcTls.DeviceId(DeviceConfig.IdentityFile);
        }

        public static Device Rights(string id, string letters)
        {
            return new Device { id = id, name = "Test device", mouse = letters.Contains('m'), keyboard = letters.Contains('k'), gamepad = letters.Contains('g'),
                send = letters.Contains('s'), download = letters.Contains('d'), browse = letters.Contains('b'), standingTransfer = letters.Contains('t') };
        }

        /// <summary>A device-to-PC file link as the helper and the PC make it: BcTls on one end, SslStream on the other.</summary>
        public static (Stream pc, Stream device, Action cut) TlsLink(Identity pc)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            var server = l.AcceptTcpClient();
            l.Stop();
            var ssl = new SslStream(server.GetStream(), false, (s, c, ch, e) => c != null);
            var auth = Task.Run(() => ssl.AuthenticateAsServer(pc.Cert, true, SslProtocols.Tls13, false));
            var bc = BcTls.Secure(client.GetStream(), DeviceConfig.IdentityFile, Sec.CertId(pc.Cert.RawData), "pcstream-transfer");
            auth.Wait();
            return (ssl, bc, () => { client.Close(); server.Close(); });
        }
    }

    /// <summary>The PC side for the gate tests: the first commit's Gate on loopback, its clocks in the test's hands.</summary>
    sealed class Pc : IDisposable
    {
        public readonly string Dir = T.Dir();
        public readonly Identity Id;
        public readonly Store Store;
        public readonly Gate Gate;
        public readonly int Port;
        public DateTime Utc = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Local).ToUniversalTime();
        public long Mono = 1000;

        public Pc()
        {
            Id = Identity.LoadOrCreate(Path.Combine(Dir, "identity.dat"));
            Store = new Store(Path.Combine(Dir, "store"));
            Gate = new Gate(Id, Store, Dir, () => Utc, () => Mono);
            Port = Gate.ListenDirect(IPAddress.Loopback, 0);
        }

        public DeviceConfig Config { get { return new DeviceConfig { hostId = Id.Id, lan = "127.0.0.1:" + Port }; } }

        /// <summary>An owner's change, staged and committed as the host program does it.</summary>
        public void Commit(Action<StoreData> change, Verifier v = null)
        {
            var d = Store.Load();
            change(d);
            Assert.Equal(0, SecurityApply.Run(SecurityApply.Write(Dir, new ApplyPayload { store = d, verifier = v }), Dir, Store, false));
        }

        /// <summary>A PC with a password and this process's device paired with the given rights.</summary>
        public static Pc Paired(string rights, Action<Policy> policy = null)
        {
            var pc = new Pc();
            string me = T.DeviceId();
            pc.Commit(d => { d.devices.Add(T.Rights(me, rights)); if (policy != null) policy(d.policy); }, Password.MakeVerifier("secret"));
            T.Until(() => pc.Gate.FindDevice(me) != null);
            // The password's epoch is written just after the devices: let the gate read both.
            Thread.Sleep(600);
            return pc;
        }

        public Tunnel Login(string password = "secret")
        {
            bool lan;
            var h = DeviceDial.Open(Config, out lan);
            return Tunnel.Login(h.Stream, T.DeviceId(), Id.Id, () => password);
        }

        public void Dispose() { Gate.Dispose(); }
    }

    /// <summary>A loopback TCP forwarder whose connections the test can cut, as a lost network would.</summary>
    sealed class Forwarder : IDisposable
    {
        readonly TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        readonly List<TcpClient> open = new List<TcpClient>();
        public readonly int Port;

        public Forwarder(int target)
        {
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var a = l.AcceptTcpClient();
                        var b = new TcpClient();
                        b.Connect(IPAddress.Loopback, target);
                        lock (open) { open.Add(a); open.Add(b); }
                        Task.Run(() => { try { a.GetStream().CopyTo(b.GetStream()); } catch (Exception) { } b.Close(); });
                        Task.Run(() => { try { b.GetStream().CopyTo(a.GetStream()); } catch (Exception) { } a.Close(); });
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        public void Cut() { lock (open) { foreach (var c in open) c.Close(); open.Clear(); } }

        public void Dispose() { l.Stop(); Cut(); }
    }

    /// <summary>The helper as the shell runs it: a process driven one line at a time.</summary>
    sealed class HelperProc : IDisposable
    {
        public static readonly string Dll = typeof(Sec).Assembly.Location;
        readonly Process p;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly List<string> Seen = new List<string>();
        public readonly string Data;

        public HelperProc(string data, params string[] args)
        {
            Data = data;
            var si = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            si.ArgumentList.Add(Dll);
            foreach (var a in args) si.ArgumentList.Add(a);
            si.Environment["XDG_DATA_HOME"] = data;
            si.Environment["SILA_TEST_FILES_DIR"] = Path.Combine(data, "files");
            p = Process.Start(si);
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            p.BeginOutputReadLine();
        }

        public string IdentityFile { get { return Path.Combine(Data, "PCStreamViewer", "identity.dat"); } }

        public void Say(string line) { p.StandardInput.WriteLine(line); p.StandardInput.Flush(); }

        public static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        /// <summary>The next line that fits, skipping others; fails with what was seen.</summary>
        public string Expect(Func<string, bool> fits, int ms = 30000)
        {
            var sw = Stopwatch.StartNew();
            string l;
            while (sw.ElapsedMilliseconds < ms && !lines.IsCompleted)
            {
                if (!lines.TryTake(out l, 100)) continue;
                lock (Seen) Seen.Add(l);
                if (fits(l)) return l;
            }
            throw new Xunit.Sdk.XunitException("no fitting line; saw:\n" + string.Join("\n", Seen.TakeLast(40)));
        }

        public string Expect(string prefix, int ms = 30000) { return Expect(l => l.StartsWith(prefix), ms); }

        /// <summary>Asks again, as the shell does, until the answer comes: nothing is asked while an operation ends.</summary>
        public string Ask(string order, string prefix)
        {
            for (int i = 0; ; i++)
            {
                Say(order);
                try { return Expect(prefix, 1500); }
                catch (Xunit.Sdk.XunitException) { if (i == 10) throw; }
            }
        }

        public int Exit(int ms = 15000) { Assert.True(p.WaitForExit(ms)); return p.ExitCode; }

        public void Dispose() { try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { } p.Dispose(); }
    }

    /// <summary>The PC played by the host stand-in, its printed lines collected.</summary>
    sealed class HostRun : IDisposable
    {
        public readonly PcStreamHost.Host Host;
        readonly BlockingCollection<string> printed = new BlockingCollection<string>();

        public HostRun(string remote = null) { Host = new PcStreamHost.Host(T.Dir(), 0, remote, s => printed.Add(s)); }

        public string Order(string line) { return Host.Order(line); }

        public string Printed(Func<string, bool> fits, int ms = 30000)
        {
            var sw = Stopwatch.StartNew();
            string l;
            while (sw.ElapsedMilliseconds < ms) if (printed.TryTake(out l, 100) && fits(l)) return l;
            throw new TimeoutException("the host printed no fitting line");
        }

        /// <summary>Pairs a helper with this PC: link, pending, approval.</summary>
        public string Pair(HelperProc h, string rights = "mk", Func<string, string> link = null)
        {
            Assert.Equal("ok", Order("password secret"));
            string shown = Order("code 4321").Substring(5);
            h.Say("PAIR " + (link == null ? shown : link(shown)));
            h.Expect("STATE approval");
            string id = null;
            T.Until(() => (id = Order("pending")).StartsWith("PENDING ") && id != "PENDING none");
            id = id.Split(' ')[1];
            Assert.Equal("ok", Order("approve " + id + " " + rights));
            h.Expect("PAIRED ");
            // The pairing is over once its file side is open.
            h.Expect("FILEDEST ");
            return id;
        }

        public void Dispose() { Host.Dispose(); }
    }
}
