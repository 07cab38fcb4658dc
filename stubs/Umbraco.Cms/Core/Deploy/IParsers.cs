// Stand-in for the host CMS: the parsers of local links, image sources and macros in text values.
using System.Collections.Generic;

namespace Umbraco.Core.Deploy
{
    /// <summary>
    /// Converts local links in a text value to udis and back.
    /// </summary>
    public interface ILocalLinkParser
    {
        string ToArtifact(string value, ICollection<Udi> dependencies);

        string FromArtifact(string value);
    }

    /// <summary>
    /// Converts image sources in a text value to udis and back.
    /// </summary>
    public interface IImageSourceParser
    {
        string ToArtifact(string value, ICollection<Udi> dependencies);

        string FromArtifact(string value);
    }

    /// <summary>
    /// Converts macros and their parameters in a text value to udis and back.
    /// </summary>
    public interface IMacroParser
    {
        string ToArtifact(string value, ICollection<Udi> dependencies);

        string FromArtifact(string value);

        string ReplaceAttributeValue(string value, string editorAlias, ICollection<Udi> dependencies, Direction direction);
    }
}
