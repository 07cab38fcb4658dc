// Stand-in for the host CMS: a udi range with the name of its entity.
namespace Umbraco.Core
{
    /// <summary>
    /// A <see cref="UdiRange"/> that also carries the name of the entity, for display.
    /// </summary>
    public class NamedUdiRange : UdiRange
    {
        public NamedUdiRange(Udi udi, string name, string selector = SelectorThis)
            : base(udi, selector)
        {
            Name = name;
        }

        /// <summary>
        /// Gets or sets the name of the entity.
        /// </summary>
        public string Name { get; set; }
    }
}
