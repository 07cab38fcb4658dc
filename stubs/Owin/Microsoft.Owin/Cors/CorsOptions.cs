// Stand-in for OWIN CORS (the host's middleware pipeline): the cross-origin policy.
namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        /// <summary>
        /// A policy that allows any origin, header and method.
        /// </summary>
        public static CorsOptions AllowAll => new CorsOptions { AllowAnyOrigin = true };

        public bool AllowAnyOrigin { get; set; }
    }
}
