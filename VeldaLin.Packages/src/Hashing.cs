/*
 * Computes SHA-256 digests as 64-character lowercase hex strings, and checks that a string has
 * exactly that form, so digests compare by plain string equality.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace VeldaLin.Packages
{
    public static class Hashing
    {
        public static bool IsSha256(string value)
        {
            // Uppercase hex is rejected, matching the lowercase output of Hex.
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        public static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        public static string Sha256(Stream stream)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(stream));
        }

        public static string FileSha256(string path)
        {
            // A missing file yields null, so a comparison with an expected digest just fails.
            if (!File.Exists(path)) return null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920))
                return Sha256(stream);
        }

        static string Hex(byte[] hash)
        {
            // BitConverter gives "AB-CD", and this turns it into "abcd".
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
