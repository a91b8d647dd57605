/*
 * Computes MD5 or SHA1 digests of text or of a file's content and renders them as hex. Both public
 * methods get the algorithm from Create and the text from ToHex.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxneVia.Client.CommonUtils.SharedFramework
{
    public static class HashAlgorithmHelper
    {
        public enum HashType
        {
            MD5,
            SHA1,
        }

        /// <summary>MD5 of the UTF-8 text, as hex (upper-case when upperCase).</summary>
        public static string ComputeMD5Hash(string input, bool upperCase)
        {
            using (HashAlgorithm algorithm = Create(HashType.MD5))
            {
                // Null input is hashed as the empty string.
                return ToHex(algorithm.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty)), upperCase);
            }
        }

        /// <summary>Hash of the file's content, as lower-case hex.</summary>
        internal static string ComputeFileHash(HashType hashType, string filePath)
        {
            using (HashAlgorithm algorithm = Create(hashType))
            using (FileStream stream = File.OpenRead(filePath))
            {
                return ToHex(algorithm.ComputeHash(stream), false);
            }
        }

        /// <summary>
        /// Any value other than SHA1 yields MD5.
        /// </summary>
        private static HashAlgorithm Create(HashType hashType)
        {
            return hashType == HashType.SHA1 ? (HashAlgorithm)SHA1.Create() : MD5.Create();
        }

        /// <summary>
        /// Each byte becomes two hex digits, so MD5 gives 32 characters and SHA1 gives 40; byte
        /// 0x0A becomes "0a", or "0A" when upperCase.
        /// </summary>
        private static string ToHex(byte[] hash, bool upperCase)
        {
            var builder = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                builder.Append(b.ToString(upperCase ? "X2" : "x2"));
            }

            return builder.ToString();
        }
    }
}
