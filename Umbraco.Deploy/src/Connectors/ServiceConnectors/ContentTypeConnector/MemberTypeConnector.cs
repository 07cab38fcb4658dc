/*
 * Turns member types into deployment artifacts and back, and expands UDI ranges into member type
 * UDIs or, with one extra selector, into member UDIs. Artifact creation follows the same
 * GetArtifact path as the other content type connectors. Three member-specific flags per property
 * are copied onto the artifact through SetTypeSpecificPropertyTypesOnArtifact and back onto the
 * entity through SetTypeSpecificPropertyTypesOnEntity. Both directions share one helper, switched
 * by a boolean. Member types have no containers and cannot be moved, so those overrides throw.
 * Pass2 turns off variation processing before delegating to the base. Explode works out children
 * and descendants by filtering the full member type list, and "entities-of-type" lists the members
 * that use a type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Deploy.Artifacts.ContentType;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Connectors.ServiceConnectors.Services;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentTypeConnector
{
    /// <summary>
    /// Binds the "member-type" entity type to GUID-based UDIs so ranges and artifacts of that type
    /// are routed here.
    /// </summary>
    [UdiDefinition("member-type", UdiType.GuidUdi)]
    public class MemberTypeConnector : ContentTypeConnectorBase2<MemberTypeArtifact, IMemberType>
    {
        private readonly IMemberTypeService _memberTypeService;
        /// <summary>
        /// Used only to list members when exploding the "entities-of-type" selector.
        /// </summary>
        private readonly IMemberService _memberService;

        [Obsolete("Please use the constructor taking an instance of IMemberService.  This constructor will be removed in a future version.")]
        public MemberTypeConnector(IMemberTypeService memberTypeService, IDataTypeService dataTypeService, IContainerConnectorHelper containerHelper)
            : this(memberTypeService, Current.Services.MemberService, dataTypeService, containerHelper)
        { }

        public MemberTypeConnector(
            IMemberTypeService memberTypeService, 
            IMemberService memberService,
            IDataTypeService dataTypeService, 
            IContainerConnectorHelper containerHelper)
            : base(dataTypeService, containerHelper)
        {
            _memberTypeService = memberTypeService;
            _memberService = memberService;
        }

        public override MemberTypeArtifact GetArtifact(object o, IContextCache contextCache)
        {
            var contentType = o as IMemberType;
            if (contentType == null)
                throw new InvalidEntityTypeException("Unexpected entity type \"" + o.GetType().FullName + "\".");
            return GetArtifact(contentType.GetUdi(), contentType, contextCache);
        }

        public override MemberTypeArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            EnsureType(udi);

            var entity = contextCache.GetMemberTypeByKey(_memberTypeService, udi.Guid);
            if (entity == null) return null;

            return GetArtifact(udi, entity, contextCache);
        }

        private MemberTypeArtifact GetArtifact(GuidUdi udi, IMemberType contentType, IContextCache contextCache)
        {
            var art = new MemberTypeArtifact(udi);

            var dependencies = new ArtifactDependencyCollection();
            Map(art, contentType, dependencies);
            art.Dependencies = dependencies.ToArray();

            return art;
        }

        protected override void SetTypeSpecificPropertyTypesOnArtifact(ContentTypeArtifactBase artifact, IContentTypeComposition contentType)
        {
            // The casts throw if the base class passes any other artifact or entity type.
            SetTypeSpecificPropertyTypes((MemberTypeArtifact)artifact, (IMemberType)contentType, true);
        }

        /// <summary>
        /// With setOnArtifact true, the three member flags flow from the entity to the artifact;
        /// with false, they flow from the artifact to the entity. Properties are matched by Key
        /// across all property groups. An entity property with no artifact counterpart is skipped,
        /// and two artifact property types with the same key make SingleOrDefault throw.
        /// </summary>
        private void SetTypeSpecificPropertyTypes(MemberTypeArtifact artifact, IMemberType contentType, bool setOnArtifact)
        {
            // Property groups are flattened once so each entity property is searched in a single
            // list.
            var propertyTypes = artifact.PropertyGroups.SelectMany(x => x.PropertyTypes).ToList();
            foreach (var propertyType in contentType.PropertyTypes)
            {
                var artifactType = propertyTypes.SingleOrDefault(x => x.Key == propertyType.Key);
                if (artifactType == null) continue;

                if (setOnArtifact)
                {
                    artifactType.MemberCanEdit = contentType.MemberCanEditProperty(propertyType.Alias);
                    artifactType.ViewOnProfile = contentType.MemberCanViewProperty(propertyType.Alias);
                    artifactType.IsSensitive = contentType.IsSensitiveProperty(propertyType.Alias);
                }
                else
                {
                    contentType.SetMemberCanEditProperty(propertyType.Alias, artifactType.MemberCanEdit);
                    contentType.SetMemberCanViewProperty(propertyType.Alias, artifactType.ViewOnProfile);
                    contentType.SetIsSensitiveProperty(propertyType.Alias, artifactType.IsSensitive);
                }
            }
        }

        #region Service Connector

        protected override string ContentTypeEntityType => "member-type";
        /// <summary>
        /// Any base code path that reads this property fails for member types.
        /// </summary>
        protected override string ContainerEntityType => throw new InvalidOperationException("There are no containers for member types.");

        protected override IMemberType GetContentType(int id, IContextCache contextCache) => contextCache.GetMemberTypeById(_memberTypeService, id);
        protected override IMemberType GetContentType(Guid id, IContextCache contextCache) => contextCache.GetMemberTypeByKey(_memberTypeService, id);
        protected override IMemberType GetContentType(string alias, IContextCache contextCache) => contextCache.GetMemberTypeByAlias(_memberTypeService, alias);
        /// <summary>
        /// Constructed unsaved; persistence happens through SaveContentType.
        /// </summary>
        protected override IMemberType CreateContentType(int parentId) => new MemberType(parentId);

        protected override void MoveContentType(IMemberType contentType, int containerId)
        {
            // Member types cannot be moved, so any attempt to relocate one fails outright.
            throw new NotSupportedException("Cannot move member types.");
        }

        protected override void SetTypeSpecificPropertyTypesOnEntity(IMemberType contentType, MemberTypeArtifact artifact)
        {
            SetTypeSpecificPropertyTypes(artifact, contentType, false);
        }

        protected override void SaveContentType(IMemberType contentType)
            => _memberTypeService.Save(contentType);

        protected override void Pass2(DeployState state)
        {
            // The flag is set on the state before the base pass runs, so that pass skips variation
            // handling for member types.
            state.DoNotProcessVariations();
            base.Pass2(state);
        }

        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            if (range.Udi.IsRoot)
            {
                // udi must be the root content type => return everything
                EnsureSelector(range.Selector, ValidOpenSelectors);
                udis.AddRange(_memberTypeService.GetAll().Select(e => e.GetUdi()));
                return;
            }

            var contentType = _memberTypeService.Get(((GuidUdi) range.Udi).Guid);
            // A member type that no longer exists adds nothing instead of throwing.
            if (contentType == null) return;

            switch (range.Selector)
            {
                case "this":
                    udis.Add(contentType.GetUdi());
                    break;
                case "this-and-children":
                    udis.Add(contentType.GetUdi());
                    // Adds the member type first, then falls through so its direct children follow
                    // it.
                    goto case "children";
                case "this-and-descendants":
                    udis.Add(contentType.GetUdi());
                    goto case "descendants";
                case "children":
                    // Direct children are found by loading every member type and keeping those
                    // whose ParentId equals this one's id.
                    udis.AddRange(_memberTypeService.GetAll().Where(x => x.ParentId == contentType.Id).Select(x => x.GetUdi()));
                    break;
                case "descendants":
                    ExplodeDescendants(contentType, udis);
                    break;
                case "entities-of-type":
                    // Unlike the other selectors, this adds members rather than member types,
                    // matched by the type's alias.
                    udis.AddRange(_memberService.GetMembersByMemberType(contentType.Alias).Select(x => x.GetUdi()));
                    break;
                default:
                    throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
            }
        }

        /// <summary>
        /// Selects descendants by searching each member type's comma-separated Path for this id
        /// wrapped in commas. For example, with e.Id 1050, a path "-1,1050,1062" matches, while e's
        /// own path "-1,1050" lacks the trailing comma, so e itself is excluded. The result follows
        /// GetAll order, not tree order.
        /// </summary>
        private void ExplodeDescendants(IMemberType e, List<Udi> udis)
        {
            var allCts = _memberTypeService.GetAll();
            var path = $",{e.Id},";
            udis.AddRange(allCts.Where(x => x.Path.Contains(path)).Select(x => x.GetUdi()));
        }

        private const string OpenUdiName = "ALL MEMBER TYPES"; // name of the open selector

        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // The id must parse as an integer; anything else is rejected as an argument error.
            if (int.TryParse(sid, out var id) == false)
                throw new ArgumentException("Invalid identifier.", "sid");

            // if -1, return an open (*) selector representing all member types
            if (id == Constants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                // Builds the root UDI for the member-type entity type, so the open range carries
                // no specific key.
                return new NamedUdiRange(Udi.Create("member-type"), OpenUdiName, selector);
            }

            var entity = _memberTypeService.Get(id);
            // An unknown id throws here, whereas Explode silently adds nothing.
            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", "sid");

            return GetRange(entity, selector);
        }

        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            // if udi is a root one, return an open (*) selector representing all member types
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var entity = _memberTypeService.Get(udi.Guid);
            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", "udi");

            return GetRange(entity, selector);
        }

        public override bool Compare(MemberTypeArtifact art1, MemberTypeArtifact art2, ICollection<Difference> differences = null)
        {
            // assume they are different if checksum fails - which might include children but
            // behaviour will be correct, the more detailed difference lists will just not
            // be 100% accurate
            if (art1 == null || art2 == null)
            {
                // When both artifacts are null, the message names the source environment, because
                // art1 is checked first.
                differences?.Add(new Difference($"Member type does not exist in {(art1 == null ? "source" : "target")} environment."));
                return false;
            }

            var checksumEqual = art1.Checksum == art2.Checksum;

            // Without a difference list there is nothing to report, so the checksum result alone
            // is returned.
            if (checksumEqual || differences == null)
                return checksumEqual; // really do not want to go any deeper

            // The base comparison only fills in the differences; its return value is ignored.
            base.Compare(art1, art2, differences);

            return false; // un-equal so final, whatever the children say
        }

        /// <summary>
        /// The range is labelled with the member type's display name.
        /// </summary>
        private static NamedUdiRange GetRange(IMemberType e, string selector)
            => new NamedUdiRange(e.GetUdi(), e.Name, selector);

        #endregion
    }
}
