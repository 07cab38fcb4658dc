/*
 * Base description of a registered deploy entity type: its entity type string, an optional name,
 * and whether it is an Umbraco entity. All three are fixed at construction.
 */
namespace Umbraco.Deploy
{
    public abstract class DeployRegisteredEntityTypeDetailBase
    {
        protected DeployRegisteredEntityTypeDetailBase(string entityType, bool isUmbracoEntity)
        {
            EntityType = entityType;
            IsUmbracoEntity = isUmbracoEntity;
        }

        protected DeployRegisteredEntityTypeDetailBase(string entityType, string name, bool isUmbracoEntity)
            : this(entityType, isUmbracoEntity)
        {
            Name = name;
        }

        public string EntityType { get; }

        /// <summary>
        /// Stays null when the two-argument constructor is used, because only the three-argument
        /// constructor assigns it.
        /// </summary>
        public string Name { get; } = null;

        public bool IsUmbracoEntity { get; }
    }
}
