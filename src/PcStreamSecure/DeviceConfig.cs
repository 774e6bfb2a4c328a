using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PcStreamSecure
{
    /// <summary>
    /// The viewer's pairing: which PC (its certificate id), where to find it on the LAN, and its
    /// room on the internet relay. Read from the pairing link, completed by the PC's answer.
    /// </summary>
    public sealed class DeviceConfig
    {
        public string code = "";
        public string name = "";
        public string hostId = "";
        public string lan = "";
        public string room = "";
        public string stun = "";
        public List<string> hosts = new List<string>();

        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PCStreamViewer"); } }
        static string ConfigFile { get { return Path.Combine(Dir, "pairing.json"); } }
        public static string IdentityFile { get { return Path.Combine(Dir, "identity.dat"); } }

        /// <summary>
        /// A link whose query holds pc (64 hex) and code, and lan (host:port) or a room (64 hex)
        /// with hosts; null otherwise.
        /// </summary>
        public static DeviceConfig Parse(string link)
        {
            Uri u;
            if (string.IsNullOrWhiteSpace(link) || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out u)) return null;
            var q = new Dictionary<string, string>();
            foreach (var kv in u.Query.TrimStart('?').Split('&'))
            {
                int eq = kv.IndexOf('=');
                if (eq > 0) q[Uri.UnescapeDataString(kv.Substring(0, eq))] = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
            }
            Func<string, string> get = k => q.ContainsKey(k) ? q[k].Trim() : "";
            var c = new DeviceConfig { hostId = get("pc").ToLowerInvariant(), code = get("code"), stun = get("stun") };
            if (!Regex.IsMatch(c.hostId, "^[0-9a-f]{64}$") || c.code.Length == 0) return null;
            if (Regex.IsMatch(get("lan"), @"^[^:/\s]+:[0-9]{1,5}$")) c.lan = get("lan");
            if (Regex.IsMatch(get("room"), "^[0-9a-fA-F]{64}$")) c.room = get("room").ToLowerInvariant();
            c.hosts = get("hosts").Split(',').Select(h => h.Trim()).Where(h => h.Length > 0).ToList();
            if (c.lan.Length == 0 && (c.room.Length == 0 || c.hosts.Count == 0)) return null;
            return c;
        }

        /// <summary>What the PC said when it paired us: its name and its room.</summary>
        public void TakeFromHost(Dictionary<string, object> paired)
        {
            name = Frame.Str(paired, "name");
            room = Frame.Str(paired, "room");
            stun = Frame.Str(paired, "stun");
            hosts = Frame.Str(paired, "hosts").Split(',').Where(h => h.Length > 0).ToList();
        }

        public void Save()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(ConfigFile + ".tmp", Sec.Json.Serialize(this));
            File.Move(ConfigFile + ".tmp", ConfigFile, true);
        }

        public static DeviceConfig Load()
        {
            return File.Exists(ConfigFile) ? Sec.Json.Deserialize<DeviceConfig>(File.ReadAllText(ConfigFile)) : null;
        }

        /// <summary>Removes the pairing and this device's identity.</summary>
        public static void Forget()
        {
            if (!Directory.Exists(Dir)) return;
            File.Delete(ConfigFile);
            File.Delete(IdentityFile);
        }
    }
}
