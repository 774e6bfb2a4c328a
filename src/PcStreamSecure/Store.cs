using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace PcStreamSecure
{
    /// <summary>When and how devices may come in.</summary>
    public sealed class Policy
    {
        public bool internet;
        public int maxSessionMinutes;
        public int idleMinutes;
        public int allowedFromHour;
        public int allowedToHour;
        public int reconnectSeconds;

        public bool InternetOn() { return internet; }

        /// <summary>Equal hours allow any time; otherwise from &lt;= hour &lt; to, across midnight
        /// when from is later than to.</summary>
        public bool AllowedNow(DateTime local)
        {
            int h = local.Hour;
            if (allowedFromHour == allowedToHour) return true;
            if (allowedFromHour < allowedToHour) return h >= allowedFromHour && h < allowedToHour;
            return h >= allowedFromHour || h < allowedToHour;
        }
    }

    /// <summary>A paired device and what it may do.</summary>
    public sealed class Device
    {
        public string id = "";
        public string name = "";
        public bool revoked;
        public bool mouse, keyboard, gamepad;
        public bool send, download, browse;
        public bool standingTransfer;
        public List<string> roots = new List<string>();

        public bool AskEach() { return !standingTransfer; }
    }

    /// <summary>store.json: the policy and the paired devices. epoch moves on with every new password.</summary>
    public sealed class StoreData
    {
        public int version = 1;
        public long epoch;
        public Policy policy = new Policy();
        public List<Device> devices = new List<Device>();
    }

    /// <summary>What the user stages and the elevated helper commits.</summary>
    public sealed class ApplyPayload
    {
        public StoreData store;
        public Verifier verifier;
        public bool deletePassword;
    }

    /// <summary>The PC's settings folder: store.json and password.dat.</summary>
    public sealed class Store
    {
        public readonly string Dir;

        public Store(string dir) { Dir = dir; Directory.CreateDirectory(dir); }

        string DataFile { get { return Path.Combine(Dir, "store.json"); } }
        string PasswordFile { get { return Path.Combine(Dir, "password.dat"); } }

        /// <summary>Changes whenever store.json is written with other content.</summary>
        public long Stamp()
        {
            try { return BitConverter.ToInt64(SHA256.HashData(File.ReadAllBytes(DataFile)), 0); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return 0; }
        }

        /// <summary>The settings; a new StoreData when there are none yet, null when they cannot be read.</summary>
        public StoreData Load()
        {
            try
            {
                if (!File.Exists(DataFile)) return new StoreData();
                var d = Sec.Json.Deserialize<StoreData>(File.ReadAllText(DataFile));
                if (d == null || d.version != 1 || d.policy == null || d.devices == null || d.devices.Any(x => x == null)) return null;
                return d;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException) { return null; }
        }

        public void Save(StoreData d) { WriteWhole(DataFile, Sec.Json.Serialize(d)); }

        public Verifier LoadVerifier()
        {
            try { return File.Exists(PasswordFile) ? Sec.Json.Deserialize<Verifier>(File.ReadAllText(PasswordFile)) : null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>A new password also moves the epoch on, which ends a live session.</summary>
        public void SaveVerifier(Verifier v)
        {
            WriteWhole(PasswordFile, Sec.Json.Serialize(v));
            var d = Load();
            if (d == null) throw new InvalidOperationException("store.json cannot be read");
            d.epoch++;
            Save(d);
        }

        /// <summary>Leaves the folder writable by its owner alone.</summary>
        public void Secure()
        {
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(Dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // Written beside, then moved over: the file is whole, never half.
        static void WriteWhole(string path, string text)
        {
            File.WriteAllText(path + ".tmp", text);
            File.Move(path + ".tmp", path, true);
        }
    }
}
