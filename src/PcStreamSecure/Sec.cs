/*
 * Gathers the shared low-level helpers: lowercase hex in both directions, random bytes, SHA-256,
 * fixed-time comparisons and control-character scrubbing. It also holds one JsonText that every
 * caller reaches as Sec.Json. JsonText wraps System.Text.Json so that fields serialize and a value
 * read as object comes back as plain dictionaries, arrays and scalars, which callers then pick
 * apart by key. Library failures become the project's own: bad hex becomes Refused("hex") and bad
 * JSON becomes ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PcStreamSecure
{
    /// <summary>The small helpers every part shares: hex, hashes, fixed-time compares, JSON.</summary>
    public static class Sec
    {
        /// <summary>
        /// One instance for every caller, so its options are built once; System.Text.Json locks an
        /// options object after its first use, so the converter must already be added by then,
        /// which the constructor does.
        /// </summary>
        public static readonly JsonText Json = new JsonText();

        /// <summary>
        /// Convert.ToHexString writes uppercase, so the result is lowered: bytes 0xAB 0x01 give
        /// "ab01".
        /// </summary>
        public static string Hex(byte[] b) { return Convert.ToHexString(b).ToLowerInvariant(); }

        public static byte[] Unhex(string h)
        {
            // Either case is accepted, and null is read as empty text. An odd length or a non-hex
            // character such as "zz" raises FormatException, which is reported as Refused with the
            // reason "hex".
            try { return Convert.FromHexString(h ?? ""); }
            catch (FormatException) { throw new Refused("hex"); }
        }

        public static byte[] Random(int n) { return RandomNumberGenerator.GetBytes(n); }

        public static byte[] Sha256(byte[] b) { return SHA256.HashData(b); }

        /// <summary>The 64-hex id of a device or PC: the SHA-256 of its certificate.</summary>
        public static string CertId(byte[] der) { return Hex(Sha256(der)); }

        /// <summary>
        /// Both sides are lowered first, so "AB01" matches "ab01"; null on either side is never
        /// equal.
        /// </summary>
        public static bool SameHex(string a, string b)
        {
            if (a == null || b == null) return false;
            return Same(Encoding.ASCII.GetBytes(a.ToLowerInvariant()), Encoding.ASCII.GetBytes(b.ToLowerInvariant()));
        }

        public static bool Same(byte[] a, byte[] b)
        {
            // FixedTimeEquals returns false at once for different lengths; otherwise its time does
            // not depend on where the first difference lies.
            return a != null && b != null && CryptographicOperations.FixedTimeEquals(a, b);
        }

        /// <summary>Control characters become spaces, and the text is cut to max.</summary>
        public static string Clean(string s, int max)
        {
            if (s == null) return "";
            var b = new StringBuilder(s.Length);
            // Each control character, such as a newline or NUL, becomes exactly one space, so
            // "a\nb" becomes "a b" and the length is unchanged before the cut.
            foreach (char c in s) b.Append(char.IsControl(c) ? ' ' : c);
            // max counts UTF-16 chars: "abcdef" with max 3 gives "abc".
            return b.Length > max ? b.ToString(0, max) : b.ToString();
        }
    }

    /// <summary>
    /// The project's JSON: public fields count, and untyped values come back as
    /// Dictionary&lt;string, object&gt;, object[], string, bool, null, int, long or double.
    /// Bad JSON is an ArgumentException.
    /// </summary>
    public sealed class JsonText
    {
        /// <summary>
        /// The project's data classes use public fields, and IncludeFields is what makes those
        /// fields read and write at all.
        /// </summary>
        readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// The converter handles only the declared type object, so typed members keep the default
        /// converters.
        /// </summary>
        public JsonText() { options.Converters.Add(new Untyped()); }

        /// <summary>
        /// Serializing by runtime type writes every field of the actual class; a null is written as
        /// the JSON null.
        /// </summary>
        public string Serialize(object o) { return JsonSerializer.Serialize(o, o == null ? typeof(object) : o.GetType(), options); }

        public T Deserialize<T>(string s)
        {
            // Only JsonException is rewrapped, with the original kept as the inner exception.
            try { return JsonSerializer.Deserialize<T>(s, options); }
            catch (JsonException e) { throw new ArgumentException(e.Message, e); }
        }

        /// <summary>
        /// With T as object the Untyped converter reads the whole value, giving a
        /// Dictionary&lt;string, object&gt;, an object[] or a scalar.
        /// </summary>
        public object DeserializeObject(string s) { return Deserialize<object>(s); }

        sealed class Untyped : JsonConverter<object>
        {
            /// <summary>
            /// A converter must start on the value's first token and stop on its last, and keeping
            /// that rule is what lets the recursive calls for members and elements carry on in
            /// place.
            /// </summary>
            public override object Read(ref Utf8JsonReader r, Type type, JsonSerializerOptions o)
            {
                switch (r.TokenType)
                {
                    case JsonTokenType.StartObject:
                        var d = new Dictionary<string, object>();
                        // Each pass starts on a property name, steps to its value and lets the
                        // recursive call consume it, nested values included; a repeated key keeps
                        // its last value.
                        while (r.Read() && r.TokenType != JsonTokenType.EndObject)
                        {
                            string k = r.GetString();
                            r.Read();
                            d[k] = Read(ref r, type, o);
                        }
                        return d;
                    case JsonTokenType.StartArray:
                        var a = new List<object>();
                        while (r.Read() && r.TokenType != JsonTokenType.EndArray) a.Add(Read(ref r, type, o));
                        // Arrays come back as object[], not List<object>.
                        return a.ToArray();
                    case JsonTokenType.String: return r.GetString();
                    case JsonTokenType.True: return true;
                    case JsonTokenType.False: return false;
                    case JsonTokenType.Null: return null;
                    case JsonTokenType.Number:
                        int i; long l;
                        // The smallest fitting type is chosen: -1 gives int, 5000000000 gives long
                        // because it exceeds Int32.MaxValue, and 1.5 gives double.
                        if (r.TryGetInt32(out i)) return i;
                        if (r.TryGetInt64(out l)) return l;
                        return r.GetDouble();
                }
                throw new JsonException("unexpected " + r.TokenType);
            }

            public override void Write(Utf8JsonWriter w, object v, JsonSerializerOptions o)
            {
                // A bare object has no type to hand on, and passing it on as object would lead
                // straight back into this converter, so it is written as null.
                if (v == null || v.GetType() == typeof(object)) { w.WriteNullValue(); return; }
                // The value is handed on under its runtime type, so a dictionary's object-typed
                // entries come back here one by one.
                JsonSerializer.Serialize(w, v, v.GetType(), o);
            }
        }
    }
}
