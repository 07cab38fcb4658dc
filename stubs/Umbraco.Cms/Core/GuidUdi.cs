// Stand-in for the host CMS: a udi whose id is a guid.
using System;

namespace Umbraco.Core
{
    /// <summary>
    /// A udi whose id is a guid (umb://entity-type/guid-in-N-format); the empty guid is the root.
    /// </summary>
    public class GuidUdi : Udi
    {
        public GuidUdi(string entityType, Guid guid)
            : base(entityType, "umb://" + entityType + "/" + guid.ToString("N"))
        {
            Guid = guid;
        }

        /// <summary>
        /// Gets the guid of the entity.
        /// </summary>
        public Guid Guid { get; }

        public override bool IsRoot => Guid == Guid.Empty;

        public new static GuidUdi Parse(string s)
        {
            var udi = UdiParser.Parse(s, UdiType.GuidUdi);
            return udi as GuidUdi ?? throw new FormatException($"String \"{s}\" is not a guid entity id.");
        }

        public static bool TryParse(string s, out GuidUdi udi)
        {
            udi = UdiParser.TryParse(s, UdiType.GuidUdi, out var parsed) ? parsed as GuidUdi : null;
            return udi != null;
        }

        public override bool Equals(object obj)
            => obj is GuidUdi other && other.Guid == Guid && string.Equals(other.EntityType, EntityType, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => base.GetHashCode();
    }
}
