/*
 * Holds a request signature, a nonce and a timestamp, all kept as strings.
 */
namespace Umbraco.Deploy.Authentication
{
    internal class DecodedToken
    {
        public string RequestSignature { get; set; }
        public string Nonce { get; set; }
        public string Timestamp { get; set; }
    }
}
