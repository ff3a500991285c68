using System;
using System.Security.Cryptography;
using System.Text;

namespace Peldera.FileHashing.Extensions
{
    public static class FileHashingExtensions
    {
        /// <summary>
        /// SHA-1 of the URL's query, e.g. "?a=1", as lowercase hex.
        /// </summary>
        public static string GetQuerySha1(this Uri url) => url.Query.CalculateSha1();

        /// <summary>
        /// SHA-1 of the text's UTF-8 bytes as lowercase hex.
        /// </summary>
        public static string CalculateSha1(this string text) =>
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
