/*
 * Represents an environment known only by its Uri: the base gets empty strings for type, name and
 * id, and reading any of those three overrides throws FieldAccessException.
 */
using System;

namespace Umbraco.Deploy.Environments
{
    public sealed class ShallowEnvironmentInfo : EnvironmentInfo
    {
        public override string Type => throw new FieldAccessException(nameof(Type));

        public override string Name => throw new FieldAccessException(nameof(Name));

        public override string Id => throw new FieldAccessException(nameof(Id));

        public ShallowEnvironmentInfo(Uri uri) : base(string.Empty, string.Empty, string.Empty, uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
        }
    }
}
