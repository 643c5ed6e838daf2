/*
 * Extension methods that turn a string or a byte array into its MD5 digest, written as 32 hex
 * characters with two per digest byte. The string overload hashes the string's UTF-8 bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Bririlix.Extensions
{
    public static class EncryptionTools
    {
        public static string GetMd5Hash(this string input)
        {
            // Use input string to calculate MD5 hash
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // x2 writes each byte as two lowercase hex digits, zero padded, so 0x0A
                    // becomes 0a.
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string GetMd5Hash(this byte[] input)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in MD5.Create().ComputeHash(input))
            {
                // X2 gives uppercase digits, so this overload and the string overload return
                // different text for the same bytes.
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
