// Stand-in for the product's web framework (WAF), a host program to be had nowhere: its password
// hashing and string encoding. Hashes made here do not match those the real framework stored.
using System;
using System.Security.Cryptography;
using System.Text;

namespace WAFdbComponents
{
    public class CommonPassword
    {
        /// <summary>
        /// HashedText is the Base64 SHA-256 of salt and text, or the text itself when it is
        /// already a hash.
        /// </summary>
        public CommonPassword(string text, string salt, bool textIsHashed)
        {
            if (textIsHashed)
            {
                HashedText = text;
                return;
            }
            using (var sha = SHA256.Create())
            {
                HashedText = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes((salt ?? string.Empty) + text)));
            }
        }

        public string HashedText { get; private set; }
    }

    public static class CommonEncryption
    {
        public enum StringType
        {
            Hexadecimal
        }

        /// <summary>
        /// The text's UTF-8 bytes written in the given form (two upper-case hex digits a byte),
        /// as ASCII bytes.
        /// </summary>
        public static byte[] EncodeString(string text, StringType type)
        {
            var hex = BitConverter.ToString(Encoding.UTF8.GetBytes(text ?? string.Empty)).Replace("-", string.Empty);
            return Encoding.ASCII.GetBytes(hex);
        }
    }
}
