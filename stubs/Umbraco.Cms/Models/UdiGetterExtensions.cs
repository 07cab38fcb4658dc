// Stand-in for the host CMS: the udi of each kind of entity.
using System;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core
{
    /// <summary>
    /// Gets the udi of entities: a guid udi for nodes and keyed entities, a string udi for files and languages.
    /// </summary>
    public static class UdiGetterExtensions
    {
        /// <summary>
        /// A null entity fails in this stub with a NullReferenceException once its members are
        /// read, whereas the CMS's GetUdi overloads check for null and throw ArgumentNullException.
        /// </summary>
        public static GuidUdi GetUdi(this IContent entity)
            => new GuidUdi(entity.Blueprint ? "document-blueprint" : "document", Key(entity));

        public static GuidUdi GetUdi(this IMedia entity) => new GuidUdi("media", Key(entity));

        public static GuidUdi GetUdi(this IMember entity) => new GuidUdi("member", Key(entity));

        public static GuidUdi GetUdi(this IContentTypeComposition entity)
        {
            switch (entity)
            {
                case IContentType _:
                    return new GuidUdi("document-type", Key(entity));
                case IMediaType _:
                    return new GuidUdi("media-type", Key(entity));
                case IMemberType _:
                    return new GuidUdi("member-type", Key(entity));
                default:
                    throw new NotSupportedException("Unsupported content type " + entity.GetType().FullName + ".");
            }
        }

        public static GuidUdi GetUdi(this IContentType entity) => new GuidUdi("document-type", Key(entity));

        public static GuidUdi GetUdi(this IMediaType entity) => new GuidUdi("media-type", Key(entity));

        public static GuidUdi GetUdi(this IMemberType entity) => new GuidUdi("member-type", Key(entity));

        public static GuidUdi GetUdi(this IDataType entity) => new GuidUdi("data-type", Key(entity));

        public static GuidUdi GetUdi(this ITemplate entity) => new GuidUdi("template", Key(entity));

        public static GuidUdi GetUdi(this IMacro entity) => new GuidUdi("macro", Key(entity));

        public static GuidUdi GetUdi(this IMemberGroup entity) => new GuidUdi("member-group", Key(entity));

        public static GuidUdi GetUdi(this IRelationType entity) => new GuidUdi("relation-type", Key(entity));

        public static GuidUdi GetUdi(this IDictionaryItem entity) => new GuidUdi("dictionary-item", Key(entity));

        public static StringUdi GetUdi(this ILanguage entity) => new StringUdi("language", entity.IsoCode);

        /// <summary>
        /// Gets the udi of a container, by the kind of items it holds.
        /// </summary>
        public static GuidUdi GetUdi(this EntityContainer entity)
        {
            string entityType;
            switch (ObjectTypes.GetUmbracoObjectType(entity.ContainedObjectType))
            {
                case UmbracoObjectTypes.DocumentType:
                    entityType = "document-type-container";
                    break;
                case UmbracoObjectTypes.MediaType:
                    entityType = "media-type-container";
                    break;
                case UmbracoObjectTypes.DataType:
                    entityType = "data-type-container";
                    break;
                default:
                    throw new NotSupportedException("Unsupported container type " + entity.ContainedObjectType + ".");
            }
            return new GuidUdi(entityType, Key(entity));
        }

        public static StringUdi GetUdi(this Stylesheet entity) => FileUdi("stylesheet", entity);

        public static StringUdi GetUdi(this Script entity) => FileUdi("script", entity);

        public static StringUdi GetUdi(this IPartialView entity)
            => FileUdi(entity.ViewType == PartialViewType.PartialViewMacro ? "partial-view-macro" : "partial-view", entity);

        /// <summary>
        /// Gets the udi of an entity of any of the kinds above.
        /// </summary>
        public static Udi GetUdi(this IEntity entity)
        {
            switch (entity)
            {
                case null:
                    throw new ArgumentNullException(nameof(entity));
                case IContent x: return x.GetUdi();
                case IMedia x: return x.GetUdi();
                case IMember x: return x.GetUdi();
                case IContentTypeComposition x: return x.GetUdi();
                case IDataType x: return x.GetUdi();
                case ITemplate x: return x.GetUdi();
                case IMacro x: return x.GetUdi();
                case IMemberGroup x: return x.GetUdi();
                case IRelationType x: return x.GetUdi();
                case IDictionaryItem x: return x.GetUdi();
                case ILanguage x: return x.GetUdi();
                case EntityContainer x: return x.GetUdi();
                case Stylesheet x: return x.GetUdi();
                case Script x: return x.GetUdi();
                case IPartialView x: return x.GetUdi();
                case IEntitySlim x:
                    var udiType = ObjectTypes.GetUdiType(ObjectTypes.GetUmbracoObjectType(x.NodeObjectType));
                    if (udiType == null) break;
                    return new GuidUdi(udiType, Key(x));
            }
            throw new NotSupportedException("Unsupported entity type " + entity.GetType().FullName + ".");
        }

        private static Guid Key(IEntity entity)
        {
            // This stub refuses an entity whose key is Guid.Empty, for every guid udi built here,
            // while the CMS builds the udi from the entity's key whatever its value.
            if (entity.Key == Guid.Empty) throw new InvalidOperationException("The entity has no key.");
            return entity.Key;
        }

        /// <summary>
        /// File udis use the path relative to the file system of the kind, with "/" separators and no leading "/".
        /// </summary>
        private static StringUdi FileUdi(string entityType, IFile entity)
            => new StringUdi(entityType, entity.Path.Replace('\\', '/').TrimStart('/'));
    }
}
