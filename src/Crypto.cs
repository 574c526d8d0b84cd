using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BRATANIX
{
    // This class handles file encryption/decryption
    public class Crypto
    {
        // This method generates an MD5 hash of a string
        public static string SimpleHash(string input)
        {
            string outVal = string.Empty;

            using (var md5 = MD5.Create())
            {
                var inBytes = Encoding.UTF8.GetBytes(input);
                outVal = BitConverter.ToString(md5.ComputeHash(inBytes)).Replace("-", "");
            }

            return outVal;
        }

        // This method encrypts a stream using a given salt and password
        public static Stream Crypt(Stream input, string salt, string pass)
        {
            var outStream = new MemoryStream();
            var saltBytes = Encoding.UTF8.GetBytes(salt);
            var iterations = 1000;
            // Salt, iteration count and hash must match Decrypt exactly, or the derived 32-byte
            // AES-256 key differs and decryption fails on padding.
            var rndPassword = new Rfc2898DeriveBytes(pass, saltBytes, iterations, HashAlgorithmName.SHA1);
            var key = rndPassword.GetBytes(32);

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                // The random 16-byte IV goes out in clear ahead of the ciphertext; Decrypt reads
                // it back from the first 16 bytes.
                outStream.Write(aes.IV, 0, aes.IV.Length);

                // leaveOpen is true so disposing the CryptoStream flushes the final padded block
                // without closing outStream, which is returned.
                using (var cs = new CryptoStream(outStream, aes.CreateEncryptor(), CryptoStreamMode.Write, true))
                {
                    input.CopyTo(cs);
                }
            }
            // Rewound so the caller reads the IV and ciphertext from the start.
            outStream.Seek(0, SeekOrigin.Begin);

            return outStream;
        }

        // This method decrypts a stream using a given salt and password
        public static Stream Decrypt(Stream input, string salt, string pass)
        {
            var outStream = new MemoryStream();
            var saltBytes = Encoding.UTF8.GetBytes(salt);
            var iterations = 1000;
            var rndPassword = new Rfc2898DeriveBytes(pass, saltBytes, iterations, HashAlgorithmName.SHA1);
            var key = rndPassword.GetBytes(32);
            var iv = new byte[16];

            // Consumes the IV prefix written by Crypt, leaving input positioned at the ciphertext.
            input.Read(iv, 0, iv.Length);

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                using (var cs = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    cs.CopyTo(outStream);
                }
            }
            outStream.Seek(0, SeekOrigin.Begin);

            return outStream;
        }
    }
}
