/*
 * Connects member types to deployment. It reads IMemberType entities through the member type
 * service, maps them into artifacts carrying dependency lists, and creates or saves them on
 * import. It also expands UDI ranges into concrete UDIs: the root UDI yields every member type,
 * while a single entity yields itself, its children by parent id, or its descendants by path, each
 * found by scanning all member types. Member types have no containers and cannot be moved, so
 * those base hooks throw. Comparison goes by checksum and asks the base Compare for details only
 * when the checksums differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Provides a deployment service connector for member types.
    /// </summary>
    [UdiDefinition("member-type", UdiType.GuidUdi)]
    public class MemberTypeConnector : ContentTypeConnectorBase<MemberTypeArtifact, IMemberType>
    {
        private readonly IMemberTypeService _memberTypeService;

        /// <summary>
        /// Display name of the open range that stands for every member type, returned for the root
        /// UDI or for identifier -1.
        /// </summary>
        private const string OpenUdiName = "ALL MEMBER TYPES";

        /// <summary>
        /// The open range only accepts selectors that reach descendants, so "this" or "children" on
        /// the root UDI makes EnsureSelector throw NotSupportedException.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = new[]
        {
            "this-and-descendants", "descendants"
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="MemberTypeConnector"/> class.
        /// </summary>
        /// <param name="memberTypeService">A member type service.</param>
        /// <param name="dataTypeService">A data type service.</param>
        /// <param name="containerHelper">A container helper.</param>
        public MemberTypeConnector(IMemberTypeService memberTypeService, IDataTypeService dataTypeService, ContainerConnectorHelper containerHelper)
            : base(dataTypeService, containerHelper)
        {
            if (memberTypeService == null) throw new ArgumentNullException(nameof(memberTypeService));
            _memberTypeService = memberTypeService;
        }

        /// <inheritdoc />
        public override MemberTypeArtifact GetArtifact(object o)
        {
            var entity = o as IMemberType;
            if (entity == null)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");
            return GetArtifact(entity.GetUdi(), entity);
        }

        /// <inheritdoc />
        public override MemberTypeArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);

            var entity = _memberTypeService.Get(udi.Guid);
            // An unknown guid yields null rather than an exception, so callers must handle a
            // missing artifact.
            return entity != null ? GetArtifact(udi, entity) : null;
        }

        private MemberTypeArtifact GetArtifact(GuidUdi udi, IMemberType contentType)
        {
            // map
            var art = new MemberTypeArtifact(udi);
            // Map fills the artifact and records its dependencies here, and the list is only
            // copied onto the artifact afterwards, so Map must run before ToArray.
            var deps = new ArtifactDependencyCollection();
            Map(art, contentType, deps);
            art.Dependencies = deps.ToArray();

            return art;
        }

        /// <inheritdoc />
        protected override string ContentTypeEntityType => Constants.UdiEntityType.MemberType;

        /// <inheritdoc />
        protected override string ContainerEntityType
        {
            // Any base-class code path that needs a container entity type fails here for member
            // types.
            get { throw new InvalidOperationException("There are no containers for member types."); }
        }

        /// <inheritdoc />
        protected override IMemberType GetContentType(int id)
        {
            return _memberTypeService.Get(id);
        }

        /// <inheritdoc />
        protected override IMemberType GetContentType(Guid id)
        {
            return _memberTypeService.Get(id);
        }

        /// <inheritdoc />
        protected override IMemberType GetContentType(string alias)
        {
            return _memberTypeService.Get(alias);
        }

        /// <inheritdoc />
        protected override IMemberType CreateContentType(int parentId)
        {
            // The parent id comes from the caller, and the new type is only persisted when
            // SaveContentType runs.
            return new MemberType(parentId);
        }

        /// <inheritdoc />
        protected override void MoveContentType(IMemberType contentType, int containerId)
        {
            throw new NotSupportedException("Cannot move member types.");
        }

        /// <inheritdoc />
        protected override void SaveContentType(IMemberType contentType)
        {
            _memberTypeService.Save(contentType);
        }

        // explode logic
        // throws InvalidOperationException if the selector could not be handled.
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // The root UDI is the open range, so no entity lookup happens and every member type is
            // added.
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range.Selector, ValidOpenSelectors);

                // all
                udis.AddRange(_memberTypeService.GetAll().Select(e => e.GetUdi()));
                return;
            }

            // nail down the entity
            var guidUdi = (GuidUdi) range.Udi;
            var entity = _memberTypeService.Get(guidUdi.Guid);
            // A UDI whose member type no longer exists adds nothing and raises no error.
            if (entity == null) return;

            switch (range.Selector)
            {
                case "this":
                    udis.Add(entity.GetUdi());
                    break;
                case "this-and-children":
                    udis.Add(entity.GetUdi());
                    // Each call loads every member type and filters on ParentId, so this costs a
                    // full scan.
                    udis.AddRange(_memberTypeService.GetAll().Where(x => x.ParentId == entity.Id).Select(x => x.GetUdi()));
                    break;
                case "this-and-descendants":
                    udis.Add(entity.GetUdi());
                    // ExplodeDescendants never matches the entity itself, so
                    // "this-and-descendants" must add it first.
                    ExplodeDescendants(entity, udis);
                    break;
                case "children":
                    udis.AddRange(_memberTypeService.GetAll().Where(x => x.ParentId == entity.Id).Select(x => x.GetUdi()));
                    break;
                case "descendants":
                    ExplodeDescendants(entity, udis);
                    break;
                default:
                    // An unknown selector here throws InvalidOperationException, while a bad
                    // selector on the root throws NotSupportedException.
                    throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
            }
        }

        private void ExplodeDescendants(IMemberType e, List<Udi> udis)
        {
            var ssd = _memberTypeService.GetAll();
            // The id is wrapped in commas so only whole path segments match. For id 12, "-1,12,45"
            // matches but "-1,123" does not. The entity's own path "-1,12" ends without a trailing
            // comma, so the entity is excluded.
            var path = $",{e.Id},";
            udis.AddRange(ssd.Where(x => x.Path.Contains(path)).Select(x => x.GetUdi()));
        }

        /// <summary>
        /// Here sid is an integer id, and -1 stands for the open range of all member types.
        /// </summary>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // nail down the selector and the udi type
            // ensure it's a valid selector, or an "open" selector
            if (!int.TryParse(sid, out int id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            // open entity: any entity, all properties
            if (id == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                // The root UDI of the member-type entity type stands for every member type.
                return new NamedUdiRange(Udi.Create(Constants.UdiEntityType.MemberType), OpenUdiName, selector);
            }

            // target entity: udi must exist, any selector
            var entity = _memberTypeService.Get(id);
            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            // A specific entity accepts any selector and is named after the member type.
            return GetRange(entity, selector);
        }

        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            // open entity: any entity, all properties
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            // target entity: udi must exist, any selector
            var entity = _memberTypeService.Get(udi.Guid);
            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(entity, selector);
        }

        private static NamedUdiRange GetRange(IMemberType e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        /// <summary>
        /// Two missing artifacts report "source" missing, because art1 is checked first.
        /// </summary>
        public override bool Compare(MemberTypeArtifact art1, MemberTypeArtifact art2, ICollection<Difference> differences = null)
        {
            if (art1 == null || art2 == null)
            {
                differences?.Add(new Difference($"Member type does not exist in {(art1 == null ? "source" : "target")} environment."));
                return false;
            }

            var checksEqual = art1.Checksum == art2.Checksum;
            // Equal checksums, or no list to fill, return at once. Otherwise the base records the
            // details and false is returned whatever the base returns.
            if (checksEqual || differences == null) return checksEqual;

            base.Compare(art1, art2, differences);
            return false;
        }
    }
}
