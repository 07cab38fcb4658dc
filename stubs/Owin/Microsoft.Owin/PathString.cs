// Stand-in for OWIN (the host's middleware pipeline): a request path or path base.
using System;

namespace Microsoft.Owin
{
    /// <summary>
    /// A path that is empty or starts with '/'.
    /// </summary>
    public struct PathString
    {
        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/')
                throw new ArgumentException("The path must start with '/'.", nameof(value));
            Value = string.IsNullOrEmpty(value) ? null : value;
        }

        public string Value { get; }

        public bool HasValue => !string.IsNullOrEmpty(Value);

        public PathString Add(PathString other) => new PathString(Value + other.Value);

        /// <summary>
        /// Tells whether this path starts with the segments of <paramref name="other"/>, and gives the rest.
        /// </summary>
        public bool StartsWithSegments(PathString other, out PathString remaining)
        {
            var value = Value ?? string.Empty;
            var start = other.Value ?? string.Empty;
            if (value.StartsWith(start, StringComparison.OrdinalIgnoreCase)
                && (value.Length == start.Length || value[start.Length] == '/'))
            {
                remaining = new PathString(value.Substring(start.Length));
                return true;
            }

            remaining = new PathString();
            return false;
        }

        public override string ToString() => Value ?? string.Empty;
    }
}
