using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Authentication
{
    /// <summary>
    /// Creates and validates the bearer tokens that environments send each other: a Base64 text of
    /// "signature:nonce:timestamp", where the signature is the HMAC-SHA256 of the request url,
    /// the timestamp and the nonce, keyed with the shared API key.
    /// </summary>
    internal static class Token
    {
        /// <summary>
        /// How far the timestamp of a token may be from the clock of the receiving environment.
        /// </summary>
        internal static readonly TimeSpan Validity = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Creates the token for a request url, signed with the API key of this site.
        /// </summary>
        internal static string CreateToken(string url)
        {
            var timestamp = DateTime.UtcNow;
            var nonce = Guid.NewGuid();
            var signature = HMACAuthentication.GetSignature(url, timestamp, nonce, Configuration.GetApiKeyFromConfig());
            return HMACAuthentication.GenerateAuthorizationHeader(signature, nonce, timestamp);
        }

        /// <summary>
        /// Validates a token for a request url and gives its expiry; throws an
        /// <see cref="UnauthorizedClientException"/> when the token is malformed, badly signed or
        /// out of date.
        /// </summary>
        internal static void ValidateToken(string token, string url, out DateTime expires)
        {
            var decoded = Decode(token);
            if (decoded == null)
                throw new UnauthorizedClientException("Invalid token.");

            if (long.TryParse(decoded.Timestamp, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) == false)
                throw new UnauthorizedClientException("Invalid token timestamp.");

            var timestamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
            var now = DateTime.UtcNow;
            if (timestamp < now - Validity || timestamp > now + Validity)
                throw new UnauthorizedClientException("Expired token.");

            var signature = HMACAuthentication.GetSignature(url, decoded.Timestamp, decoded.Nonce, Configuration.GetApiKeyFromConfig());
            if (FixedTimeEquals(signature, decoded.RequestSignature) == false)
                throw new UnauthorizedClientException("Invalid token signature.");

            expires = timestamp + Validity;
        }

        private static DecodedToken Decode(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return null;

            string text;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(token));
            }
            catch (FormatException)
            {
                return null;
            }

            // Neither Base64, a Guid nor digits contain ':', so a valid token has three parts.
            var parts = text.Split(':');
            if (parts.Length != 3)
                return null;

            return new DecodedToken
            {
                RequestSignature = parts[0],
                Nonce = parts[1],
                Timestamp = parts[2]
            };
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            var x = Encoding.UTF8.GetBytes(a ?? string.Empty);
            var y = Encoding.UTF8.GetBytes(b ?? string.Empty);
            var diff = x.Length ^ y.Length;
            for (var i = 0; i < x.Length && i < y.Length; i++)
                diff |= x[i] ^ y[i];
            return diff == 0;
        }
    }
}
