using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace PcStreamSecure
{
    /// <summary>What the PC keeps of the password: the SRP verifier, and the scrypt settings that
    /// stretch the password first (m, i and p are scrypt's N, r and p).</summary>
    public sealed class Verifier
    {
        public string salt = "";
        public int m, i, p;
        public string v = "";
    }

    /// <summary>
    /// SRP-6a (RFC 5054 3072-bit group, SHA-256) over the password stretched with scrypt, so the
    /// PC never holds the password and the device never sends it.
    /// </summary>
    public static class Password
    {
        static readonly Srp6GroupParameters Group = Srp6StandardGroups.rfc5054_3072;
        static readonly byte[] Who = Encoding.ASCII.GetBytes("pcstream");

        static byte[] Stretch(string password, byte[] salt, int m, int i, int p)
        {
            return SCrypt.Generate(Encoding.UTF8.GetBytes(password ?? ""), salt, m, i, p, 32);
        }

        static string Hex(BigInteger x) { return Sec.Hex(x.ToByteArrayUnsigned()); }
        static BigInteger Num(string hex) { return new BigInteger(1, Sec.Unhex(hex)); }

        /// <summary>The owner's side: the verifier for a new password.</summary>
        public static Verifier MakeVerifier(string password)
        {
            var ver = new Verifier { m = 16384, i = 8, p = 1 };
            byte[] salt = Sec.Random(16);
            ver.salt = Sec.Hex(salt);
            var gen = new Srp6VerifierGenerator();
            gen.Init(Group, new Sha256Digest());
            ver.v = Hex(gen.GenerateVerifier(salt, Who, Stretch(password, salt, ver.m, ver.i, ver.p)));
            return ver;
        }

        /// <summary>Hex HMAC-SHA256 under the session key over the label, both ids and both nonces.</summary>
        public static string Bind(byte[] key, string label, string hostId, string deviceId, byte[] serverNonce, byte[] clientNonce)
        {
            string text = label + "|" + (hostId ?? "").ToLowerInvariant() + "|" + (deviceId ?? "").ToLowerInvariant()
                + "|" + Sec.Hex(serverNonce) + "|" + Sec.Hex(clientNonce);
            using (var h = new HMACSHA256(key)) return Sec.Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        public sealed class Client
        {
            readonly Srp6Client srp = new Srp6Client();
            public readonly string A;

            public Client(string password, byte[] salt, int m, int i, int p)
            {
                srp.Init(Group, new Sha256Digest(), new SecureRandom());
                A = Hex(srp.GenerateClientCredentials(salt, Who, Stretch(password, salt, m, i, p)));
            }

            /// <summary>m1, the proof of the password, for the server's B.</summary>
            public string Proof(string b)
            {
                try { srp.CalculateSecret(Num(b)); return Hex(srp.CalculateClientEvidenceMessage()); }
                catch (CryptoException) { throw new Refused("bad-server"); }
            }

            /// <summary>Checks the server's m2 and gives the session key.</summary>
            public byte[] Finish(string m2)
            {
                try
                {
                    if (!srp.VerifyServerEvidenceMessage(Num(m2))) throw new Refused("bad-server");
                    return srp.CalculateSessionKey().ToByteArrayUnsigned();
                }
                catch (CryptoException) { throw new Refused("bad-server"); }
                catch (Refused) { throw new Refused("bad-server"); }
            }
        }

        public sealed class Server
        {
            readonly Srp6Server srp = new Srp6Server();
            public readonly string B;

            public Server(Verifier v)
            {
                srp.Init(Group, Num(v.v), new Sha256Digest(), new SecureRandom());
                B = Hex(srp.GenerateServerCredentials());
            }

            /// <summary>Checks the device's A and m1; gives m2 and the session key.</summary>
            public byte[] Verify(string a, string m1, out string m2)
            {
                try
                {
                    srp.CalculateSecret(Num(a));
                    if (!srp.VerifyClientEvidenceMessage(Num(m1))) throw new Refused("password");
                    m2 = Hex(srp.CalculateServerEvidenceMessage());
                    return srp.CalculateSessionKey().ToByteArrayUnsigned();
                }
                catch (CryptoException) { throw new Refused("password"); }
                catch (Refused) { throw new Refused("password"); }
            }
        }
    }
}
