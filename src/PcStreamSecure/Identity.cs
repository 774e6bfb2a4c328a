using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PcStreamSecure
{
    /// <summary>
    /// A device's or a PC's own key: EC P-256 with a self-signed certificate, kept as a PKCS#12
    /// with an empty password and protected with DPAPI for the current user. BcTls reads the same
    /// file. Made on first use.
    /// </summary>
    public sealed class Identity
    {
        public X509Certificate2 Cert { get; private set; }
        public string Id { get; private set; }

        public static Identity LoadOrCreate(string file)
        {
            if (!File.Exists(file))
            {
                byte[] pfx;
                using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                {
                    var req = new CertificateRequest("CN=pcstream", key, HashAlgorithmName.SHA256);
                    using (var c = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30)))
                        pfx = c.Export(X509ContentType.Pkcs12, "");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                File.WriteAllBytes(file, ProtectedData.Protect(pfx, null, DataProtectionScope.CurrentUser));
            }
            byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
            var cert = X509CertificateLoader.LoadPkcs12(raw, "");
            return new Identity { Cert = cert, Id = Sec.CertId(cert.RawData) };
        }
    }
}
