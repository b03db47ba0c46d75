// Stand-in for XFrame, the maker's unpublished framework: just the helpers that JalnoVan calls.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace XFrame.Data
{
    public static class _c
    {
        public static string IfNull(string value)
        {
            return value ?? string.Empty;
        }

        public static int ToInt(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }

        public static long ToLong(string value)
        {
            long result;
            return long.TryParse(value, out result) ? result : 0;
        }
    }
}

namespace XFrame.Util
{
    public class JLogger
    {
        public static readonly JLogger Current = new JLogger();

        public void Error(string message)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} ERROR {1}", DateTime.Now, message);
        }

        public void Error(string message, string method, Exception ex)
        {
            this.Error(message + " [" + method + "] " + ex);
        }
    }

    public static class Coder
    {
        // 此替身自己的密钥与向量
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("JalnoVan");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("XFrameIV");

        public static string DesEncrypt(string text)
        {
            using (var des = new DESCryptoServiceProvider { Key = Key, IV = IV, Mode = CipherMode.CBC })
            using (var output = new MemoryStream())
            {
                using (var crypto = new CryptoStream(output, des.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var data = Encoding.UTF8.GetBytes(text);
                    crypto.Write(data, 0, data.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }
    }
}
