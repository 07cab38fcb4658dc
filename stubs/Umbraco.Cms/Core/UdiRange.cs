// Stand-in for the host CMS: a udi and a selector that tells which entities around it are meant.
using System;

namespace Umbraco.Core
{
    /// <summary>
    /// A range of entities: a udi and a selector (the entity, its children, its descendants...).
    /// </summary>
    public class UdiRange
    {
        public const string SelectorThis = "this";
        public const string SelectorDescendants = "descendants";
        public const string SelectorChildren = "children";
        public const string SelectorThisAndChildren = "this-and-children";
        public const string SelectorThisAndDescendants = "this-and-descendants";

        public UdiRange(Udi udi, string selector = SelectorThis)
        {
            Udi = udi ?? throw new ArgumentNullException(nameof(udi));
            switch (selector)
            {
                case SelectorThis:
                case SelectorDescendants:
                case SelectorChildren:
                case SelectorThisAndChildren:
                case SelectorThisAndDescendants:
                    Selector = selector;
                    break;
                default:
                    throw new ArgumentException($"Invalid selector \"{selector}\".", nameof(selector));
            }
        }

        /// <summary>
        /// Gets the udi.
        /// </summary>
        public Udi Udi { get; }

        /// <summary>
        /// Gets the entity type of the udi.
        /// </summary>
        public string EntityType => Udi.EntityType;

        /// <summary>
        /// Gets the selector.
        /// </summary>
        public string Selector { get; }

        public override string ToString() => Selector == SelectorThis ? Udi.ToString() : Udi + "?" + Selector;

        public override bool Equals(object obj) => obj is UdiRange other && GetType() == other.GetType() && other.Udi == Udi && other.Selector == Selector;

        public override int GetHashCode() => Udi.GetHashCode() ^ Selector.GetHashCode();

        public static bool operator ==(UdiRange range1, UdiRange range2)
        {
            if (ReferenceEquals(range1, range2)) return true;
            if (range1 is null || range2 is null) return false;
            return range1.Equals(range2);
        }

        public static bool operator !=(UdiRange range1, UdiRange range2) => !(range1 == range2);
    }
}
