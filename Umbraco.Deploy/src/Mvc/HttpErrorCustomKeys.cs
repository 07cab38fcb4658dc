namespace Umbraco.Deploy.Mvc
{
    /// <summary>
    /// Keys of extra data attached to HTTP error responses.
    /// </summary>
    public static class HttpErrorCustomKeys
    {
        /// <summary>
        /// Custom key to retrieve the UDI from an error
        /// </summary>
        public const string Udi = "Udi";
    }
}
