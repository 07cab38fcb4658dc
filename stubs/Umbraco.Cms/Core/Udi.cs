// Stand-in for the host CMS: the unique identifier of an entity, of the form umb://entity-type/id.
using System;
using System.ComponentModel;

namespace Umbraco.Core
{
    /// <summary>
    /// Identifies an entity by its entity type and an id (a guid or a string). A udi whose id is empty is
    /// the root of its entity type (an "open" udi).
    /// </summary>
    [TypeConverter(typeof(UdiTypeConverter))]
    public abstract class Udi : IComparable<Udi>
    {
        public const string Scheme = "umb";

        private readonly string _stringValue;
        private Uri _uriValue;

        protected Udi(string entityType, string stringValue)
        {
            if (string.IsNullOrWhiteSpace(entityType)) throw new ArgumentException("Entity type cannot be null or empty.", nameof(entityType));
            EntityType = entityType;
            _stringValue = stringValue;
        }

        /// <summary>
        /// Gets the entity type.
        /// </summary>
        public string EntityType { get; }

        /// <summary>
        /// Gets the udi as an uri.
        /// </summary>
        public Uri UriValue => _uriValue ?? (_uriValue = new Uri(_stringValue));

        /// <summary>
        /// Gets a value indicating whether this udi is the root of its entity type.
        /// </summary>
        public abstract bool IsRoot { get; }

        public override string ToString() => _stringValue;

        public static Udi Parse(string s) => UdiParser.Parse(s);

        public static bool TryParse(string s, out Udi udi) => UdiParser.TryParse(s, out udi);

        /// <summary>
        /// Creates the root udi of an entity type.
        /// </summary>
        public static Udi Create(string entityType)
        {
            switch (UdiParser.GetUdiType(entityType))
            {
                case UdiType.StringUdi:
                    return new StringUdi(entityType, string.Empty);
                case UdiType.GuidUdi:
                    return new GuidUdi(entityType, Guid.Empty);
                default:
                    throw new ArgumentException($"Unknown entity type \"{entityType}\".", nameof(entityType));
            }
        }

        public static Udi Create(string entityType, Guid id)
        {
            var udiType = UdiParser.GetUdiType(entityType);
            if (udiType == UdiType.StringUdi)
                throw new InvalidOperationException($"Entity type \"{entityType}\" does not have guid udis.");
            if (id == Guid.Empty)
                throw new ArgumentException("Cannot be an empty guid.", nameof(id));
            return new GuidUdi(entityType, id);
        }

        public static Udi Create(string entityType, string id)
        {
            var udiType = UdiParser.GetUdiType(entityType);
            if (udiType == UdiType.GuidUdi)
                throw new InvalidOperationException($"Entity type \"{entityType}\" does not have string udis.");
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Cannot be null or empty.", nameof(id));
            return new StringUdi(entityType, id);
        }

        /// <summary>
        /// Throws unless the entity type of this udi is one of the given types.
        /// </summary>
        public void EnsureType(params string[] validTypes)
        {
            if (Array.IndexOf(validTypes, EntityType) < 0)
                throw new Exception($"Unexpected entity type \"{EntityType}\".");
        }

        public int CompareTo(Udi other) => string.Compare(ToString(), other?.ToString(), StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj)
            => obj is Udi other && GetType() == other.GetType()
               && string.Equals(_stringValue, other._stringValue, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(_stringValue);

        public static bool operator ==(Udi udi1, Udi udi2)
        {
            if (ReferenceEquals(udi1, udi2)) return true;
            if (udi1 is null || udi2 is null) return false;
            return udi1.Equals(udi2);
        }

        public static bool operator !=(Udi udi1, Udi udi2) => !(udi1 == udi2);
    }
}
