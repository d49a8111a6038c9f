using System;
using System.Security.Cryptography;
using System.Text;

namespace Belverel.DataSync
{
    /// <summary>
    /// Hashes text to a hexadecimal string, for names that must be the same on every run.
    /// </summary>
    public class HashHelper
    {
        public enum HashType
        {
            MD5
        }

        public HashHelper() : this(HashType.MD5)
        {
        }

        /// <summary>
        /// MD5 is the only hash type.
        /// </summary>
        public HashHelper(HashType hashType)
        {
        }

        public string GetHashAsString(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }
    }
}
