// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which the package only
// offers on Windows. Compiled in where the OS is not Windows; the real package is used on Windows.
// It really encrypts: AES-GCM under a random key kept in a file that only the current user may
// read (LocalApplicationData/dpapi-stand-in/<scope>.key). Altered or foreign bytes throw
// CryptographicException, as DPAPI does.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }

    public static class ProtectedData
    {
        const int NonceSize = 12, TagSize = 16;
        static readonly object keyLock = new object();

        static byte[] Key(DataProtectionScope scope)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dpapi-stand-in");
            string file = Path.Combine(dir, scope + ".key");
            lock (keyLock)
            {
                if (File.Exists(file)) return File.ReadAllBytes(file);
                Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                byte[] k = RandomNumberGenerator.GetBytes(32);
                string tmp = file + "." + Environment.ProcessId + ".tmp";
                using (var s = new FileStream(tmp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                    s.Write(k, 0, k.Length);
                // Two processes making the key at once: the first one in wins, the other reads it.
                try { File.Move(tmp, file, false); } catch (IOException) { File.Delete(tmp); }
                return File.ReadAllBytes(file);
            }
        }

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (userData == null) throw new ArgumentNullException(nameof(userData));
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var result = new byte[NonceSize + TagSize + userData.Length];
            using (var g = new AesGcm(Key(scope), TagSize))
                g.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
            nonce.CopyTo(result, 0);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData == null) throw new ArgumentNullException(nameof(encryptedData));
            if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var g = new AesGcm(Key(scope), TagSize))
                g.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            return plain;
        }
    }
}
