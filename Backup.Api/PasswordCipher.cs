/*
 * PasswordCipher encrypts and decrypts the blocks of a password-protected backup with AES. Both
 * key and IV come only from the UTF-8 bytes of the password, so the same password always gives the
 * same key and IV.
 */
using System.Security.Cryptography;
using System.Text;

namespace Backup.Api
{
    /// <summary>
    /// AES over the blocks of a password-protected backup; key and IV are hashes of the password.
    /// </summary>
    public class PasswordCipher : IByteCodec
    {
        private readonly Aes _aes = Aes.Create();

        public PasswordCipher(string password)
        {
            byte[] key = Encoding.UTF8.GetBytes(password);
            // SHA-256 yields 32 bytes, which selects AES-256. The 16-byte MD5 hash is exactly one
            // AES block, the size an IV must have.
            using (var sha = SHA256.Create())
                _aes.Key = sha.ComputeHash(key);
            using (var md5 = MD5.Create())
                _aes.IV = md5.ComputeHash(key);
        }

        public byte[] Encode(byte[] data)
        {
            // TransformFinalBlock processes the whole array in one call, padding included, so
            // Decode must receive an entire encoded block.
            using (ICryptoTransform transform = _aes.CreateEncryptor())
                return transform.TransformFinalBlock(data, 0, data.Length);
        }

        public byte[] Decode(byte[] data)
        {
            using (ICryptoTransform transform = _aes.CreateDecryptor())
                return transform.TransformFinalBlock(data, 0, data.Length);
        }
    }
}
