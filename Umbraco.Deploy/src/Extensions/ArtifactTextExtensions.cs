using System.Collections.Generic;
using System.Text;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Extensions
{
    /// <summary>
    /// Writes artifacts and signatures as text, one line each, for work item logs (a null log, as when logging is
    /// off, gets nothing).
    /// </summary>
    internal static class ArtifactTextExtensions
    {
        public static void ToText(this IEnumerable<IArtifact> artifacts, StringBuilder text)
        {
            if (text == null) return;
            foreach (var artifact in artifacts)
                text.AppendLine($"  {artifact.Udi} \"{artifact.Name}\" {artifact.Checksum}");
        }

        public static string ToText(this IEnumerable<IArtifact> artifacts)
        {
            var text = new StringBuilder();
            artifacts.ToText(text);
            return text.ToString();
        }

        public static void ToText(this IEnumerable<IArtifactSignature> signatures, StringBuilder text)
        {
            if (text == null) return;
            foreach (var signature in signatures)
                text.AppendLine($"  {signature.Udi} {signature.Checksum}");
        }

        public static string ToText(this IEnumerable<IArtifactSignature> signatures)
        {
            var text = new StringBuilder();
            signatures.ToText(text);
            return text.ToString();
        }
    }
}
