using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.ValueConnectors;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Provides a base class for content connectors.
    /// </summary>
    public abstract class ContentConnectorBase<TArtifact, TContent> : ServiceConnectorBase<TArtifact, GuidUdi, ArtifactDeployState<TArtifact, TContent>>
        where TArtifact : ContentArtifactBase
        where TContent : IContentBase
    {
        private readonly ValueConnectorCollection _valueConnectors;
        protected readonly IUserService UserService;

        /// <summary>
        /// Gets the content type of a content.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <returns>The content type of the content.</returns>
        protected abstract IContentTypeComposition GetContentType(TContent content);

        /// <summary>
        /// Gets a content item.
        /// </summary>
        /// <param name="id">The content identifier.</param>
        /// <returns>The content with the specified identifier, or null.</returns>
        protected abstract TContent GetContent(int id);

        /// <summary>
        /// Initializes a new instance of the <see cref="ContentConnectorBase{TArtifact, TContent}"/> class.
        /// </summary>
        /// <param name="valueConnectors">A value connector collection.</param>
        /// <param name="userService">A user service.</param>
        /// <remarks>The constructor is explicit about the value connector collection, so it can be used in Unit Tests.</remarks>
        protected ContentConnectorBase(ValueConnectorCollection valueConnectors, IUserService userService)
        {
            // validate parameters
            //
            if (valueConnectors == null) throw new ArgumentNullException(nameof(valueConnectors));
            if (userService == null) throw new ArgumentNullException(nameof(userService));

            // store services
            //
            _valueConnectors = valueConnectors;
            UserService = userService;
        }

        /// <summary>
        /// Every property type of the content gets a value; a property missing from the artifact is
        /// passed as null, so its value is cleared instead of being left as it was.
        /// </summary>
        protected void MapProperties(TContent content, IEnumerable<PropertyType> propertyTypes, IDictionary<string, string> artProperties)
        {
            foreach (var propertyType in propertyTypes)
            {
                // Aliases are matched without regard to case.
                var artProperty = artProperties.FirstOrDefault(x => x.Key.InvariantEquals(propertyType.Alias));
                // FirstOrDefault on a dictionary returns a default pair with a null Key when
                // nothing matches, and this check turns that into a null value.
                var value = artProperty.Key == null ? null : artProperty.Value;
                _valueConnectors.Get(propertyType).SetValue(content, propertyType.Alias, value);
            }
        }

        protected void Map(TArtifact art, TContent content, ICollection<ArtifactDependency> dependencies)
        {
            // set
            //
            art.Name = content.Name;
            // The alias carries the local numeric id as text; it is specific to this environment.
            art.Alias = content.Id.ToString();
            art.SortOrder = content.SortOrder;
            art.CreateDate = content.CreateDate;
            art.Trashed = content.Trashed;
            // A creator who cannot be found leaves Creator null instead of throwing.
            art.Creator = UserService.GetUserById(content.CreatorId)?.Username;

            // prepare dependencies
            //
            if (content.ParentId > 0) // not for root content
            {
                // parent dependency
                // if mode == Ignore, at least make sure that the item is there
                var parent = GetContent(content.ParentId);
                // The parent lookup must succeed here, because the artifact cannot record its
                // position without it.
                if (parent == null)
                    throw new EnvironmentException("Could not find parent with id " + content.ParentId + ".");
                art.Parent = parent.GetUdi();
                // The parent has to exist and match on the target before this item can be placed
                // under it.
                dependencies.Add(new ArtifactDependency(art.Parent, true, ArtifactDependencyMode.Match));

                // content type dependency (including composition dependencies)
                // parent's content type is a hard dependency (since we have a parent)
                dependencies.Add(new ArtifactDependency(parent.GetContentType().GetUdi(), true, ArtifactDependencyMode.Exist));
            }

            var contentType = GetContentType(content);
            // Every item, root level included, depends on its own content type.
            art.ContentType = contentType.GetUdi();

            // hard dependency (see comment about parent's content type)
            dependencies.Add(new ArtifactDependency(art.ContentType, true, ArtifactDependencyMode.Exist));
        }

        protected IDictionary<string, string> MapProperties(PropertyCollection properties, ICollection<ArtifactDependency> dependencies)
        {
            // ToDictionary throws if two properties share an alias, because the key comparer
            // matches case exactly.
            return properties.ToDictionary(
                x => x.Alias,
                x =>
                {
                    var valueConnector = _valueConnectors.Get(x.PropertyType);
                    // Value connectors can add dependencies, such as referenced items, to the
                    // shared collection while they turn a value into text.
                    return valueConnector.GetValue(x, dependencies);
                });
        }
    }
}
