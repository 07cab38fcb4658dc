/*
 * Builds a JSON formatter for HttpClient content that uses the artifact, UDI and SemVersion
 * converters with DeployContractResolver. Artifacts sent or received over HTTP therefore carry
 * __type and are read back as their concrete classes.
 */
using System.Net.Http.Formatting;
using Umbraco.Core.Serialization;

namespace Umbraco.Deploy.Serialization
{
    internal static class HttpClientFormatter
    {
        public static MediaTypeFormatter GetMediaTypeFormatter()
        {
            var formatter = new JsonMediaTypeFormatter();
            formatter.SerializerSettings.Converters.Add(new ArtifactJsonConverter()); // ArtifactJsonConverter requires IContractResolver = DeployContractResolver
            formatter.SerializerSettings.Converters.Add(new UdiJsonConverter());
            formatter.SerializerSettings.Converters.Add(new SemVersionJsonConverter());
            formatter.SerializerSettings.ContractResolver = new DeployContractResolver();
            return formatter;
        }
    }
}
