/*
 * Checks that Functions.Encrypt gives Base64 text that DES decrypts back to the input, with the
 * ASCII bytes of Constance.ENCRYPT_KEY as both key and IV. It also checks that an empty input
 * throws ArgumentNullException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BatteryTester_BT1100hd.Tests
{
    public class FunctionsTests
    {
        [Fact]
        public void EncryptGivesTextThatDesWithTheKeyDecrypts()
        {
            string sEncrypted = Functions.Encrypt("BT1100HD report");

            byte[] key = Encoding.ASCII.GetBytes(Constance.ENCRYPT_KEY);
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            using (CryptoStream cryptoStream = new CryptoStream(new MemoryStream(Convert.FromBase64String(sEncrypted)), des.CreateDecryptor(key, key), CryptoStreamMode.Read))
            using (StreamReader reader = new StreamReader(cryptoStream))
            {
                Assert.Equal("BT1100HD report", reader.ReadToEnd());
            }
            Assert.Throws<ArgumentNullException>(() => Functions.Encrypt(""));
        }
    }
}
