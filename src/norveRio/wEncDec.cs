using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace norveRio
{
    /// <summary>
    /// The program's own encryption of ids, passwords and headers, and the opening of server
    /// replies. Both keys come from HKDF-SHA256 over the passphrase, salted with the seed.
    /// encryptStr text: base64url without padding of [16-byte IV][AES-256-CBC ciphertext], where
    /// the IV is the first 16 bytes of HMAC-SHA256 of the plain text, so equal texts encrypt
    /// equally. Reply body: [16-byte IV][AES-256-CBC ciphertext of GZip data].
    /// </summary>
    public class wEncDec
    {
        private const int ivSize = 16;

        private readonly byte[] aesKey;
        private readonly byte[] ivKey;

        public wEncDec(int seed, string passphrase)
        {
            byte[] secret = Encoding.UTF8.GetBytes(passphrase);
            byte[] salt = BitConverter.GetBytes(seed);

            aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, Encoding.ASCII.GetBytes("aes"));
            ivKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, Encoding.ASCII.GetBytes("iv"));
        }

        /// <summary>
        /// A null text encrypts as the empty text.
        /// </summary>
        public string encryptStr(string? text)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
            byte[] iv = HMACSHA256.HashData(ivKey, plain).AsSpan(0, ivSize).ToArray();

            using Aes aes = createAes();
            byte[] cipher = aes.EncryptCbc(plain, iv);

            var bytes = new byte[ivSize + cipher.Length];
            iv.CopyTo(bytes, 0);
            cipher.CopyTo(bytes, ivSize);

            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Null for anything that encryptStr did not make with the same keys.
        /// </summary>
        public string? decryptStr(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            try
            {
                string base64 = text.Replace('-', '+').Replace('_', '/');
                byte[] bytes = Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));

                if (bytes.Length < ivSize * 2)
                {
                    return null;
                }

                byte[] iv = bytes.AsSpan(0, ivSize).ToArray();

                using Aes aes = createAes();
                byte[] plain = aes.DecryptCbc(bytes.AsSpan(ivSize), iv);

                // The IV is the plain text's HMAC, so it also proves the text was not altered.
                if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(ivKey, plain).AsSpan(0, ivSize), iv))
                {
                    return null;
                }

                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Throws on a body that is not an encrypted GZip reply.
        /// </summary>
        public byte[] decryptDecompress(byte[]? bytes)
        {
            if (bytes == null || bytes.Length < ivSize)
            {
                throw new CryptographicException("The reply is too short.");
            }

            using Aes aes = createAes();
            byte[] compressed = aes.DecryptCbc(bytes.AsSpan(ivSize), bytes.AsSpan(0, ivSize));

            return wCommon.decompressGZip(compressed);
        }

        public string decryptDecompressStr(byte[]? bytes)
        {
            return Encoding.UTF8.GetString(decryptDecompress(bytes));
        }

        private Aes createAes()
        {
            Aes aes = Aes.Create();
            aes.Key = aesKey;
            return aes;
        }
    }
}
