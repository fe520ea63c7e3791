/*
 * Computes SHA-256 digests of a UTF-8 string, of a file's contents or of a byte array. Each digest
 * is returned through ToHex as 64 lowercase hex characters.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cfg730.Core.Infra
{
    public static class Hash
    {
        public static string Sha256Hex(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Null text hashes the same as an empty string.
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                return ToHex(sha.ComputeHash(bytes));
            }
        }

        public static string Sha256File(string path)
        {
            // The file is opened with FileShare.ReadWrite so it can still be hashed while another
            // process has it open for writing.
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return ToHex(sha.ComputeHash(fs));
            }
        }

        public static string Sha256Bytes(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // A null array hashes the same as an empty one.
                return ToHex(sha.ComputeHash(bytes ?? Array.Empty<byte>()));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
