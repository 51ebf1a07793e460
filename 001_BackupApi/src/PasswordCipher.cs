using System.Security.Cryptography;

namespace Backup.Api
{
    /// <summary>
    /// AES over the blocks of a password-protected backup, with key and IV derived from one byte.
    /// </summary>
    public class PasswordCipher : IByteCodec
    {
        private readonly Aes _aes = Aes.Create();

        public PasswordCipher(byte key)
        {
            using (var sha = SHA256.Create())
                _aes.Key = sha.ComputeHash(new byte[] { key });
            using (var md5 = MD5.Create())
                _aes.IV = md5.ComputeHash(new byte[] { key });
        }

        public byte[] Encode(byte[] data)
        {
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
