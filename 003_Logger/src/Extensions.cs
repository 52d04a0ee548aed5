/*
 * Helper extensions: MD5 hashing to hex text, reversible AES encryption of configuration strings
 * tagged with a marker prefix, and the two Win32 imports used to hide the console window.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Comun
{
    public static class HashExtensions
    {
        public static string GetMd5Hash(this MD5 aHasher, string aText)
        {
            // Each byte becomes two lowercase hex digits, so an MD5 hash yields 32 characters.
            return string.Concat(aHasher.ComputeHash(Encoding.UTF8.GetBytes(aText)).Select(b => b.ToString("x2")));
        }
    }

    public static class EncryptExtension
    {
        /// <summary>
        /// Prepended before encryption and checked after decryption, so DecryptAES can tell its own
        /// ciphertext from plain text. Callers rely on that exception to fall back to the raw
        /// value.
        /// </summary>
        const string Marca = "CobraSync:";
        static readonly byte[] Sal = Encoding.UTF8.GetBytes("CobraSyncEmpresas");

        static Aes CreateAes()
        {
            var lAes = Aes.Create();
            // Key and IV both come from one derivation with a fixed passphrase and salt. The first
            // 32 bytes form the key and the next 16 the IV, so the order of the two GetBytes calls
            // must not change.
            using (var lKey = new Rfc2898DeriveBytes("BriteVexCobraSync", Sal, 1000))
            {
                lAes.Key = lKey.GetBytes(32);
                lAes.IV = lKey.GetBytes(16);
            }
            return lAes;
        }

        public static string EncryptAES(this string aText)
        {
            using (var lAes = CreateAes())
            using (var lEncryptor = lAes.CreateEncryptor())
            {
                var lPlain = Encoding.UTF8.GetBytes(Marca + aText);
                return Convert.ToBase64String(lEncryptor.TransformFinalBlock(lPlain, 0, lPlain.Length));
            }
        }

        /// <summary>
        /// Lanza una excepción cuando el texto no fue cifrado por EncryptAES.
        /// </summary>
        public static string DecryptAES(this string aText)
        {
            using (var lAes = CreateAes())
            using (var lDecryptor = lAes.CreateDecryptor())
            {
                // Non-Base64 text throws FormatException, and bad padding or a missing marker
                // throws CryptographicException. The callers' catch (Exception) handles all of
                // these.
                var lCipher = Convert.FromBase64String(aText);
                var lPlain = Encoding.UTF8.GetString(lDecryptor.TransformFinalBlock(lCipher, 0, lCipher.Length));
                if (!lPlain.StartsWith(Marca))
                    throw new CryptographicException("El texto no fue cifrado por CobraSync.");
                return lPlain.Substring(Marca.Length);
            }
        }
    }

    public static class WinSysInvoke
    {
        /// <summary>
        /// Used with ShowWindow and command 0 to hide the console when the process starts with -h.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    }
}
