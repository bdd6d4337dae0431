/*
 * Provides three separate ways to transform data: an instance XOR over the ASCII bytes of a
 * string, keyed by one byte derived from the constructor's integer; static AES string encryption
 * and decryption, keyed by PBKDF2 (Rfc2898DeriveBytes) from the embedded shared secret and salt;
 * and a factory for a DES provider preset with the embedded key and IV. EncryptStringAes and
 * DecryptStringAes are a pair. Encryption puts a length-prefixed random IV ahead of the ciphertext
 * and Base64-encodes the whole, and decryption reads that header back through GetIv.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Util.CryptoTools
{
    public class Crypto
    {
        private const string SaltStr = "<SALT_PLACEHOLDER>";
        private const string SharedSecretStr = "<SHARED_SECRET_PLACEHOLDER>";
        private const string DesCryptoServiceProviderSecretKey = "<DESKEY>";
        private const string DesCryptoServiceProviderSecretIv = "<DES_IV>";

        /// <summary>
        /// Single XOR byte used by Xor on every character. Xor is its own inverse, so applying it
        /// twice with the same key gives the original bytes back.
        /// </summary>
        private readonly byte _limit;
        public Crypto(int key)
        {
            //获取加密代码计数器
            if (key == 0)
            {
                // A key of zero makes the XOR byte zero, so Xor leaves the bytes unchanged.
                _limit = 0x00;
                return;
            }
            // Starts at 33 and adds each decimal digit of key. The loop adds all but the leading
            // digit and the line after it adds the leading one, so key 123 gives 33+3+2+1 = 39.
            // Byte addition wraps past 255.
            _limit = 33;
            while ((key / 10) != 0)
            {
                _limit += (byte)(key % 10);
                key /= 10;
            }
            _limit += (byte)(key);
        }
        /// <summary>
        /// 加密私盐常量
        /// </summary>
        public static readonly byte[] Salt = Encoding.ASCII.GetBytes(SaltStr);
        /// <summary>
        /// 加密共享秘钥字符串byte转码
        /// </summary>
        public static byte[] SharedSecretBArr => Encoding.ASCII.GetBytes(SharedSecretStr);
        /// <summary>
        /// 异或加密
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string Xor(string text)
        {
            //对目标字符串进行转码
            var source = Encoding.ASCII.GetBytes(text);
            //对长度组进行遍历
            for (var index = 0; index < source.Length; index++)
            {
                //每个字符进行异或加密 如还原则反向使用异或
                source[index] ^= _limit;
            }
            //返回被加密的字符串
            return Encoding.ASCII.GetString(source);
        }
        /// <summary>
        /// AES标准加密(Rfc2898算法)
        /// </summary>
        public static Rfc2898DeriveBytes RfcKey => new Rfc2898DeriveBytes(SharedSecretStr, Salt);
        /// <summary>
        /// 获取Rijndael标准加密中的秘钥
        /// </summary>
        /// <param name="key"></param>
        /// <param name="alg"></param>
        public static byte[] RfcKeyBytes(Rfc2898DeriveBytes key, RijndaelManaged alg)
        {
            // KeySize is in bits, so the default 256-bit Rijndael key takes 32 bytes. RfcKey
            // builds a new deriver on each access, so each call yields the same first bytes, which
            // is what lets decryption rebuild the encryption key.
            return key.GetBytes(alg.KeySize / 8);
        }
        /// <summary>
        /// DES算法
        /// </summary>
        public static DESCryptoServiceProvider DesCryptoServiceProvider => new DESCryptoServiceProvider
        {
            Key = Encoding.ASCII.GetBytes(DesCryptoServiceProviderSecretKey),
            IV = Encoding.ASCII.GetBytes(DesCryptoServiceProviderSecretIv)
        };
        /// <summary>
        /// 字符串为参数AES加密
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public static string EncryptStringAes(string plainText)
        {
            //检验输入的加密字符串
            if (string.IsNullOrEmpty(plainText)) throw new ArgumentNullException(nameof(plainText));
            string outStr;
            RijndaelManaged alg = null;
            try
            {
                //基于RFC算法的加密信息
                var key = RfcKey;
                //创造Rijndael形式的加密算法类
                alg = new RijndaelManaged();
                // The IV is left unset, so the instance's own generated IV is used and must travel
                // with the ciphertext.
                alg.Key = RfcKeyBytes(key, alg);
                //创造Rijndael加密算法
                var encryptor = alg.CreateEncryptor(alg.Key, alg.IV);
                //获取MemoryStream以完成流方式模式加密
                using (var ms = new MemoryStream())
                {
                    //依次将IV长度和IV向量写入流
                    ms.Write(BitConverter.GetBytes(alg.IV.Length), 0, 4);
                    // Output layout is a 4-byte IV length in BitConverter byte order, then the IV,
                    // then the ciphertext.
                    ms.Write(alg.IV, 0, alg.IV.Length);
                    //流方式写入待加密信息
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer and then the CryptoStream flushes the final padded
                        // block before ms.ToArray reads the buffer.
                        using (var work = new StreamWriter(cs))
                        {
                            work.Write(plainText);
                        }
                    }
                    //返回Base64编码的加密结果
                    outStr = Convert.ToBase64String(ms.ToArray());
                }
            }
            finally
            {
                // Runs even when encryption throws. alg is still null if the failure comes before
                // its construction, hence the null check.
                alg?.Clear();
            }
            return outStr;
        }
        /// <summary>
        /// 字符串为参数AES解密
        /// </summary>
        /// <param name="cipherText"></param>
        /// <returns></returns>
        public static string DecryptStringAes(string cipherText)
        {
            //检验输入的解密本文
            if (string.IsNullOrEmpty(cipherText)) throw new ArgumentNullException(nameof(cipherText));
            RijndaelManaged alg = null;
            string outStr;
            // Any failure inside this block, such as bad Base64, a short header or a wrong
            // padding, returns string.Empty instead of throwing. Only null or empty input throws,
            // through the check above.
            try
            {
                //基于RFC算法的加密信息
                var key = RfcKey;
                //获取MemoryStream以完成流方式模式解密
                using (var ms = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    //创造Rijndael形式的加密算法类
                    alg = new RijndaelManaged();
                    alg.Key = RfcKeyBytes(key, alg);
                    // GetIv consumes the length prefix and the IV, leaving ms at the first
                    // ciphertext byte for the CryptoStream. This must happen before the decryptor
                    // is created.
                    alg.IV = GetIv(ms);
                    //创造Rijndael解密算法
                    var decryptor = alg.CreateDecryptor(alg.Key, alg.IV);
                    //流方式读出 解码流
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (var work = new StreamReader(cs))
                        {
                            outStr = work.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                //返回解密失败
                return string.Empty;
            }
            finally
            {
                alg?.Clear();
            }
            return outStr;

        }
        /// <summary>
        /// 解密IV
        /// </summary>
        /// <param name="inputStream"></param>
        /// <returns></returns>
        private static byte[] GetIv(Stream inputStream)
        {
            // Reads the 4-byte length written by EncryptStringAes, then exactly that many IV
            // bytes. A short read at either step throws, and DecryptStringAes turns that into an
            // empty result.
            var iv = new byte[4];
            if (inputStream.Read(iv, 0, iv.Length)!=iv.Length) throw new SystemException("获取IV长度失败");
            // A negative stored length makes the array allocation throw.
            var source = new byte[BitConverter.ToInt32(iv, 0)];
            if (inputStream.Read(source, 0, source.Length)!=source.Length) throw new SystemException("获取IV失败");
            return source;
        }
    }
}
