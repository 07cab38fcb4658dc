/*
 * Holds the type, name, identifier and base address of one deployment environment. Both public
 * constructors mark it as not running locally. The string overload parses the address with new
 * Uri, so a malformed or relative string throws there. SetUri later replaces the address and
 * rejects null.
 */
using System;

namespace Umbraco.Deploy.Environments
{
    public class EnvironmentInfo : ICurrentEnvironmentInfo
    {
        protected EnvironmentInfo()
        { }

        public EnvironmentInfo(string type, string name, string id, string uri)
        {
            Type = type;
            Name = name;
            Id = id;
            IsRunningLocal = false;
            Uri = new Uri(uri);
        }

        public EnvironmentInfo(string type, string name, string id, Uri uri)
        {
            Type = type;
            Name = name;
            Id = id;
            IsRunningLocal = false;
            Uri = uri;
        }

        public virtual string Type { get; protected set; }

        public virtual string Name { get; protected set; }

        public virtual string Id { get; protected set; }

        public Uri Uri { get; protected set; }

        public virtual bool IsRunningLocal { get; protected set; }

        /// <summary>
        /// Derived rather than stored, so it stays the opposite of IsRunningLocal even when a
        /// subclass overrides that property.
        /// </summary>
        public bool IsRunningHosted => IsRunningLocal == false;

        public void SetUri(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            Uri = uri;
        }
    }
}
