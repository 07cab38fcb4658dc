/*
 * Computes Base64 HMAC-SHA256 signatures over a request URI, Unix timestamp and nonce, keyed by a
 * UTF-8 secret, and packs a signature, nonce and timestamp into a Base64 header value. Signer and
 * verifier must build identical input strings for the signatures to match.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Http;
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.Authentication
{
    internal class HMACAuthentication
    {
        internal static string GetSignature(string requestUri, DateTime timestamp, Guid nonce, string secret)
        {
            // Converts the timestamp to Unix seconds and the Guid to its default string form, then
            // delegates to the string overload.
            return GetSignature(requestUri, timestamp.ToUnixTimestamp().ToString(CultureInfo.InvariantCulture), nonce.ToString(), secret);
        }

        internal static string GetSignature(string requestUri, string timestamp, string nonce, string secret)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                // Plain concatenation with no separators, so every part must match exactly on both
                // sides, including case and number formatting.
                var encodableContent = requestUri + timestamp + nonce;
                var encodedContentAsByteArray = Encoding.UTF8.GetBytes(encodableContent);

                return Convert.ToBase64String(hmac.ComputeHash(encodedContentAsByteArray));
            }
        }

        internal static string GenerateAuthorizationHeader(string signature, Guid nonce, DateTime timestamp)
        {
            // Decodes to 'signature:nonce:timestamp'. Neither Base64 text nor a Guid string
            // contains ':', so the three parts stay separable.
            var headerValue = string.Format("{0}:{1}:{2}", signature, nonce, timestamp.ToUnixTimestamp().ToString(CultureInfo.InvariantCulture));
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(headerValue));
        }
    }
}
