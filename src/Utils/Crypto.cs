/*
 * Static helpers that parse hex text into bytes and run AES in CBC mode with PKCS7 padding.
 * Encryption takes UTF-8 strings and returns Base64, while decryption works on raw bytes. Both
 * report failure with null instead of throwing for the cases they catch.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Downloader.core.Utils
{
    public class Crypto
    {
        public static byte[] StringToHex(string hexString)
        {
            // An optional "0x" prefix is dropped, and then each pair of characters is parsed in
            // base 16: "0x1Fa0" gives {0x1F, 0xA0}. Since the length is halved with integer
            // division, an odd trailing character is ignored.
            hexString = hexString.StartsWith("0x") ? hexString.Substring(2) : hexString;
            byte[] b = new byte[hexString.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return b;
        }

        public static string AesEncrypt(string content, string aesKey, string aesIV)
        {
            byte[] resultArray;
            try
            {
                // The key and IV are the UTF-8 bytes of the given strings, so their byte lengths
                // must be valid AES sizes (16, 24 or 32 for the key, 16 for the IV). Otherwise the
                // exception is caught and null is returned.
                byte[] keyArray = UTF8Encoding.UTF8.GetBytes(aesKey);
                byte[] ivArray = UTF8Encoding.UTF8.GetBytes(aesIV);
                byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(content);
                RijndaelManaged rDel = new RijndaelManaged
                {
                    Key = keyArray,
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7,
                    IV = ivArray
                };
                ICryptoTransform cTransform = rDel.CreateEncryptor(keyArray, ivArray);
                resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                cTransform.Dispose();
            }
            catch (Exception)
            {
                return null;
            }
            if (resultArray.Length == 0)
            {
                return "";
            }
            return Convert.ToBase64String(resultArray);
        }

        public static byte[] AesDecrypt(byte[] content, byte[] aesKey, byte[] aesIV)
        {
            byte[] resultArray;
            try
            {
                RijndaelManaged rDel = new RijndaelManaged
                {
                    Key = aesKey,
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7,
                    IV = aesIV
                };
                ICryptoTransform cTransform = rDel.CreateDecryptor(aesKey, aesIV);
                resultArray = cTransform.TransformFinalBlock(content, 0, content.Length);
                cTransform.Dispose();
            }
            catch (CryptographicException)
            {
                return null;
            }
            return resultArray;
        }
    }
}
