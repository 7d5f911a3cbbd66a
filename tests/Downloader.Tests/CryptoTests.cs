/*
 * Checks Crypto: AesDecrypt of AesEncrypt's Base64 output gives back the UTF-8 string, and
 * swapping key and IV gives null. A key that is too short makes AesEncrypt return null, and
 * StringToHex reads hex with or without a 0x prefix.
 */
using Downloader.core.Utils;
using System;
using System.Text;
using Xunit;

namespace Downloader.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void AesDecryptGivesBackWhatAesEncryptEncrypted()
        {
            byte[] key = Encoding.UTF8.GetBytes("0123456789abcdef");
            byte[] iv = Encoding.UTF8.GetBytes("fedcba9876543210");
            byte[] encrypted = Convert.FromBase64String(Crypto.AesEncrypt("分片内容", "0123456789abcdef", "fedcba9876543210"));

            Assert.Equal("分片内容", Encoding.UTF8.GetString(Crypto.AesDecrypt(encrypted, key, iv)));
            Assert.Null(Crypto.AesDecrypt(encrypted, iv, key));
            Assert.Null(Crypto.AesEncrypt("分片内容", "short", "fedcba9876543210"));
        }

        [Fact]
        public void StringToHexTakesOptionalPrefix()
        {
            Assert.Equal(new byte[] { 0xAB, 0x01 }, Crypto.StringToHex("0xAB01"));
            Assert.Equal(new byte[] { 0xAB, 0x01 }, Crypto.StringToHex("ab01"));
        }
    }
}
