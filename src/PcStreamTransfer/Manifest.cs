using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PcStreamTransfer
{
    /// <summary>One file of an offer: its path with '/', its size and its last write (UTC ticks).</summary>
    public sealed class ManifestFile
    {
        public string p = "";
        public long s;
        public long m;
    }

    /// <summary>What an offer holds.</summary>
    public sealed class Manifest
    {
        public string id = "";
        public string sender = "";
        public string name = "";
        public List<ManifestFile> files = new List<ManifestFile>();

        /// <summary>Hex SHA-256 over the list, so a resumed offer proves it is the same list.</summary>
        public string Digest()
        {
            var b = new StringBuilder();
            foreach (var f in files) b.Append(f.p).Append('\n').Append(f.s).Append('\n').Append(f.m).Append('\n');
            return Wire.Hex(PcStreamSecure.Sec.Sha256(Encoding.UTF8.GetBytes(b.ToString())));
        }
    }

    /// <summary>What an offer must be before anything is written.</summary>
    public static class ManifestRules
    {
        /// <summary>Null when the manifest is fine, else the reason.</summary>
        public static string Check(Manifest m)
        {
            if (m == null) return "no manifest";
            if (m.id == null || !Regex.IsMatch(m.id, "^[0-9a-f]{32}$")) return "bad id";
            if (m.files == null || m.files.Count == 0) return "no files";
            foreach (var f in m.files)
            {
                if (f == null) return "bad file";
                string why = CheckPath(f.p);
                if (why != null) return why;
                if (f.s < 0) return "negative size";
            }
            return null;
        }

        /// <summary>A relative path with '/' that cannot leave the folder it is put in.</summary>
        public static string CheckPath(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return "empty path";
            if (rel.StartsWith("/")) return "absolute path";
            if (rel.Any(c => c == '\\' || c == ':' || char.IsControl(c))) return "bad character in path";
            if (rel.Split('/').Any(x => x.Length == 0 || x == "." || x == "..")) return "bad path part";
            return null;
        }
    }

    /// <summary>Which paths a device's rules let it reach: its roots and what is inside them.</summary>
    public static class PathRules
    {
        /// <summary>Null when the path is allowed, else a short reason. Never throws.</summary>
        public static string Refuse(PcStreamSecure.Device device, string path)
        {
            try
            {
                if (device == null || device.roots == null) return "no shared folders";
                if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path)) return "not a full path";
                char sep = Path.DirectorySeparatorChar;
                var cmp = sep == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                string full = Path.GetFullPath(path).TrimEnd(sep);
                foreach (var root in device.roots)
                {
                    if (string.IsNullOrEmpty(root) || !Path.IsPathFullyQualified(root)) continue;
                    string r = Path.GetFullPath(root).TrimEnd(sep);
                    if (string.Equals(full, r, cmp) || full.StartsWith(r + sep, cmp)) return null;
                }
                return "outside the shared folders";
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { return "bad path"; }
        }
    }
}
