/*
 * Keeps a background file-transfer connection to the paired PC on port 8446. A loop alternates
 * between the remembered LAN host and a UDP broadcast search. It then connects over TCP and
 * secures the link with BcTls, pinned to the host ID. It hands the secured stream to the transfer
 * engine until the connection ends, pauses, and tries again. Discovery accepts only a reply that
 * proves knowledge of the room. Status shows where the loop stands, and Stop sets the flag, closes
 * the socket and disconnects the engine.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace PcStreamSecure {
    /// <summary>How the file link finds your PC.</summary>
    public sealed class FileLink {
        /// <summary>
        /// Used both for the UDP discovery broadcast and for the TCP connection.
        /// </summary>
        public const int Port = 8446;

        private readonly PcStreamTransfer.TransferEngine engine;
        private readonly string pin;
        private readonly string lanHost;
        private readonly byte[] findKey;
        private volatile bool stop;
        // Closed whenever the conversation ends; a transfer may be doing
        // nothing but waiting for bytes that will never arrive.
        private TcpClient current;
        /// <summary>
        /// Written only by the loop thread; volatile so that other threads read the latest value.
        /// </summary>
        public volatile string Status = "searching"; // searching | connected | cannot

        public FileLink(PcStreamTransfer.TransferEngine e, DeviceConfig cfg) {
            engine = e;
            pin = cfg.hostId;
            lanHost = cfg.lan.Contains(":") ? cfg.lan.Substring(0, cfg.lan.LastIndexOf(':')) : "";
            using (var h = SHA256.Create()) {
                // SHA-256 of the label plus the room, so only a responder that knows the room can
                // produce the expected proof.
                findKey = h.ComputeHash(Encoding.UTF8.GetBytes("pcstream-transfer-find-v2|" + cfg.room));
            }
        }

        public void Start() {
            new System.Threading.Thread(Loop) { IsBackground = true, Name = "file-link" }.Start();
        }
        public void Stop() {
            stop = true;
            var c = current;
            // Closing the socket ends any read the engine is blocked on.
            try { if (c != null) c.Close(); } catch { }
            engine.Disconnect();
        }

        /// <summary>HMAC, keyed by the room, over the label followed by the nonce.</summary>
        private byte[] Proof(byte[] nonce) {
            using (var h = new HMACSHA256(findKey)) {
                // The label's 26 ASCII bytes followed by the 32-byte nonce form 58 bytes of input,
                // giving a 32-byte tag.
                return h.ComputeHash(Encoding.ASCII.GetBytes("pcstream-transfer-find-v2|").Concat(nonce).ToArray());
            }
        }

        /// <summary>Returns the address that answered, or null.</summary>
        private string Find() {
            var nonce = new byte[32];
            using (var r = RandomNumberGenerator.Create()) { r.GetBytes(nonce); }
            // The packet is 38 bytes: "PCSTF2" followed by the nonce.
            var packet = Encoding.ASCII.GetBytes("PCSTF2").Concat(nonce).ToArray();
            var expect = Proof(nonce);
            using (var u = new UdpClient(0) { EnableBroadcast = true }) {
                u.Client.ReceiveTimeout = 800;
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)) {
                    foreach (var a in nic.GetIPProperties().UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork && x.IPv4Mask != null)) {
                        var ip = a.Address.GetAddressBytes();
                        var mask = a.IPv4Mask.GetAddressBytes();
                        for (int i = 0; i < 4; i++) ip[i] |= (byte)~mask[i];
                        try { u.Send(packet, packet.Length, new IPEndPoint(new IPAddress(ip), Port)); }
                        catch (SocketException) { }
                    }
                }
                // Listens for 1.5 seconds in total; each Receive waits up to 800 ms, and a reply
                // that does not match is ignored.
                var deadline = DateTime.UtcNow.AddSeconds(1.5);
                while (DateTime.UtcNow < deadline) {
                    try {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        if (Sec.Same(u.Receive(ref from), expect)) return from.Address.ToString();
                    } catch (SocketException) { }
                }
            }
            return null;
        }

        private void Loop() {
            int turn = 0;
            while (!stop) {
                string host = null;
                try {
                    Status = "searching";
                    // Alternate between the remembered LAN address and asking
                    // the network.
                    host = (turn++ % 2 == 0 && lanHost.Length > 0) ? lanHost : Find();
                } catch { host = null; }
                if (stop) return;
                // When nothing is found, the loop waits 1.5 seconds before the next search.
                if (host == null) { System.Threading.Thread.Sleep(1500); continue; }
                try {
                    using (var c = new TcpClient()) {
                        current = c;
                        // Large buffers with Nagle left on suit bulk file data.
                        c.SendBufferSize = c.ReceiveBufferSize = 4 * 1024 * 1024;
                        c.NoDelay = false;
                        var r = c.BeginConnect(host, Port, null, null);
                        if (!r.AsyncWaitHandle.WaitOne(4000)) throw new System.IO.IOException("no answer");
                        c.EndConnect(r);
                        // The 15-second timeout bounds the handshake, and 0 then removes it; after
                        // that the engine sets its own timeouts through the callback.
                        c.ReceiveTimeout = 15000;
                        var ssl = BcTls.Secure(c.GetStream(), DeviceConfig.IdentityFile, pin, "pcstream-transfer");
                        c.ReceiveTimeout = 0;
                        Status = "connected";
                        turn = 0;
                        // Blocks for the whole life of the connection; the using block closes the
                        // socket afterwards.
                        engine.RunConnection(ssl, pin, (ms) => { c.ReceiveTimeout = ms; c.SendTimeout = ms; });
                    }
                    Status = "searching";
                    // Waits 3 seconds before searching again, whether the connection ended
                    // normally or failed.
                    if (!stop) System.Threading.Thread.Sleep(3000);
                } catch {
                    Status = "cannot";
                    if (!stop) System.Threading.Thread.Sleep(3000);
                }
            }
        }
    }
}
