using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SyncOCI.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// Encrypts in the layout StringCipher.Decrypt reads: 32-byte salt, 32-byte IV, then
        /// Rijndael-256 CBC with a PBKDF2 key (1000 iterations), all base64.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] salt = new byte[32], iv = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
                random.GetBytes(iv);
            }
            using (var password = new Rfc2898DeriveBytes(passPhrase, salt, 1000))
            using (var rijndael = new RijndaelManaged { BlockSize = 256, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (var encryptor = rijndael.CreateEncryptor(password.GetBytes(32), iv))
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(salt.Concat(iv).Concat(cipher).ToArray());
            }
        }

        [Fact]
        public void DecryptReadsTheSaltIvCipherLayoutAndTheHashIsSha256()
        {
            Assert.Equal("line one\nline two", Licensing.StringCipher.Decrypt(Encrypt("line one\nline two", "test passphrase"), "test passphrase"));
            Harness.WriteSettings();
            var cm = new Core.ConfigManager();
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", new Licensing.Licensing(ref cm).GetSHA256("abc"));
        }
    }
}
