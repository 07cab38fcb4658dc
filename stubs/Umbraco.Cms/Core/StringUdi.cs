// Stand-in for the host CMS: a udi whose id is a string (a path, an iso code...).
using System;
using System.Linq;

namespace Umbraco.Core
{
    /// <summary>
    /// A udi whose id is a string (umb://entity-type/path/to/item, each segment escaped); the empty string is the root.
    /// </summary>
    public class StringUdi : Udi
    {
        public StringUdi(string entityType, string id)
            : base(entityType, "umb://" + entityType + "/" + EscapeId(id ?? string.Empty))
        {
            Id = id ?? string.Empty;
        }

        /// <summary>
        /// Gets the string id of the entity.
        /// </summary>
        public string Id { get; }

        public override bool IsRoot => Id == string.Empty;

        private static string EscapeId(string id)
            => string.Join("/", id.Split('/').Select(Uri.EscapeDataString));

        internal static string UnescapeId(string s)
            => string.Join("/", s.Split('/').Select(Uri.UnescapeDataString));

        public new static StringUdi Parse(string s)
        {
            var udi = UdiParser.Parse(s, UdiType.StringUdi);
            return udi as StringUdi ?? throw new FormatException($"String \"{s}\" is not a string entity id.");
        }

        public static bool TryParse(string s, out StringUdi udi)
        {
            udi = UdiParser.TryParse(s, UdiType.StringUdi, out var parsed) ? parsed as StringUdi : null;
            return udi != null;
        }
    }
}
