using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SC.Common
{
    /// <summary>
    /// Decrypts the secrets the management server puts in a policy (proxy password, exploit
    /// exclusions): base64 of a 16-byte IV followed by AES-256-CBC cipher text, with the
    /// 32-byte key given in hex by the EncryptionKey application setting.
    /// </summary>
    public class AESEncryption
    {
        private readonly byte[] _key;

        public AESEncryption()
        {
            string hex = ConfigurationManager.AppSettings["EncryptionKey"];
            if (string.IsNullOrEmpty(hex))
            {
                throw new ConfigurationErrorsException("The EncryptionKey setting is missing.");
            }
            _key = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        public string Decrypt(string encryptedText)
        {
            byte[] data = Convert.FromBase64String(encryptedText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                aes.IV = data.Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
