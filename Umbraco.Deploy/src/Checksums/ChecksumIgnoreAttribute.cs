using System;

namespace Umbraco.Deploy.Checksums
{
    /// <summary>
    /// Identifies a value as to be ignored when generating a checksum.
    /// </summary>
    /// <remarks>Put that attribute on any properties that should not be part of the checksum.</remarks>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class ChecksumIgnoreAttribute : Attribute
    {}
}
