/*
 * Computes an MD5 digest of a string's bytes in the system default encoding and returns it as hex
 * text, with all callers sharing one hash instance.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Backup.Api
{
    public class Utils
    {
        private static readonly HashAlgorithm HashAlgorithm = new MD5CryptoServiceProvider();
        private static readonly object HashAlgorithmLock = new object();

        /// <summary>
        ///   Creates the hash of string.
        /// </summary>
        /// <param name = "TextToHash">The string.</param>
        public static string GetMD5Hash(string TextToHash)
        {
            if ((TextToHash == null) || (TextToHash.Length == 0))
            {
                return string.Empty;
            }
            var hashBuffer = Encoding.Default.GetBytes(TextToHash);
            byte[] resultBuffer = null;

            // Hash instances are not thread-safe, so callers serialize on this lock.
            lock (HashAlgorithmLock)
            {
                resultBuffer = HashAlgorithm.ComputeHash(hashBuffer);
            }
            hashBuffer = null;
            // Gives sixteen uppercase hex pairs joined by hyphens, 47 characters.
            return BitConverter.ToString(resultBuffer);
        }
    }
}
