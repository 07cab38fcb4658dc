using System.Security.Cryptography;
using System.Text;

namespace Umbraco.Deploy.Checksums
{
    /// <summary>
    /// Provides a service for generating checksums.
    /// </summary>
    public static class ChecksumProvider
    {
        // formats a SHA1 hash
        private static string FormatChecksum(byte[] bytes)
        {
            // Two uppercase hex digits per byte, so a 20-byte SHA1 hash becomes a 40-character
            // string. An empty array gives an empty string.
            var builder = new StringBuilder();
            foreach (var t in bytes)
                builder.AppendFormat("{0:X2}", t);
            return builder.ToString();
        }

        /// <summary>
        /// Generates a checksum for a value.
        /// </summary>
        /// <param name="input">The actual value.</param>
        /// <returns>The checksum.</returns>
        /// <remarks><para>Uses SHA1 on UTF8 bytes.</para></remarks>
        public static string Checksum(string input)
        {
            // Hashes the UTF-8 bytes, so equal strings always give equal checksums. A null input
            // throws from GetBytes.
            return FormatChecksum(Checksum(Encoding.UTF8.GetBytes(input)));
        }

        private static byte[] Checksum(byte[] bytes)
        {
            using (var sha1 = new SHA1CryptoServiceProvider())
                return sha1.ComputeHash(bytes);
        }

        /// <summary>
        /// Generates a checksum for a value.
        /// </summary>
        /// <param name="stream">The actual value.</param>
        /// <returns>The checksum.</returns>
        /// <remarks><para>Uses SHA1 .</para></remarks>
        public static string Checksum(System.IO.Stream stream)
        {
            // Hashes from the stream's current position to its end. The stream is neither rewound
            // nor disposed here.
            using (var sha1 = new SHA1CryptoServiceProvider())
                return FormatChecksum(sha1.ComputeHash(stream));
        }
    }
}
