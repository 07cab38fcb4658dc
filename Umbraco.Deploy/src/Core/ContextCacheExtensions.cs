using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides extension methods for <see cref="IContextCache"/>.
    /// </summary>
    /// <remarks>The class is defined here in order to provide base extensions to Service/Id/Key etc, which are implemented in the connector itself.</remarks>
    public static class ContextCacheExtensions
    {
        #region Specialized

        /// <summary>
        /// Gets or creates a value indicating whether an entity exists.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="entityService">The entity service.</param>
        /// <param name="key">The entity key.</param>
        public static bool EntityExists(this IContextCache contextCache, IEntityService entityService, Guid key)
            => contextCache.GetOrCreate("EntityExists." + key, () => entityService.Exists(key));

        /// <summary>
        /// Gets or create the identifier of an entity with a key.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="entityService">The entity service.</param>
        /// <param name="key">The entity key.</param>
        /// <param name="objectType">The entity object type.</param>
        public static Attempt<int> GetEntityIdByKey(this IContextCache contextCache, IEntityService entityService, Guid key, UmbracoObjectTypes objectType)
            => contextCache.GetOrCreate("EntityIdByKey." + objectType + "." + key, () => entityService.GetId(key, objectType));

        /// <summary>
        /// Gets or creates the key of an entity with an identifier.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="entityService">The entity service.</param>
        /// <param name="id">The entity identifier.</param>
        /// <param name="objectType">The entity object type.</param>
        public static Attempt<Guid> GetEntityKeyById(this IContextCache contextCache, IEntityService entityService, int id, UmbracoObjectTypes objectType)
            => contextCache.GetOrCreate("EntityKeyById." + objectType + "." + id, () => entityService.GetKey(id, objectType));

        #endregion

        #region Content Types

        /// <summary>
        /// Gets or creates the content type with an alias.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="contentTypeService">The content type service.</param>
        /// <param name="alias">The alias.</param>
        public static IContentType GetContentTypeByAlias(this IContextCache contextCache, IContentTypeService contentTypeService, string alias)
            => contextCache.GetOrCreate(
                "ContentTypeByAlias." + alias,
                () => contentTypeService.Get(alias),
                x => "ContentTypeById." + x.Id,
                x => "ContentTypeByKey." + x.Key);

        /// <summary>
        /// Gets or creates the content type with an identifier.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="contentTypeService">The content type service.</param>
        /// <param name="id">The identifier.</param>
        /// <remarks>May well be null.</remarks>
        public static IContentType GetContentTypeById(this IContextCache contextCache, IContentTypeService contentTypeService, int id)
            => contextCache.GetOrCreate(
                "ContentTypeById." + id,
                () => contentTypeService.Get(id),
                x => "ContentTypeByAlias." + x.Alias,
                x => "ContentTypeByKey." + x.Key);

        /// <summary>
        /// Gets or creates the content type with a key.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="contentTypeService">The content type service.</param>
        /// <param name="key">The key.</param>
        /// <remarks>May well be null.</remarks>
        public static IContentType GetContentTypeByKey(this IContextCache contextCache, IContentTypeService contentTypeService, Guid key)
            => contextCache.GetOrCreate(
                "ContentTypeByKey." + key,
                () => contentTypeService.Get(key),
                x => "ContentTypeByAlias." + x.Alias,
                x => "ContentTypeById." + x.Id);

        #endregion

        #region Languages

        /// <summary>
        /// Gets or creates the language with an identifier.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="localizationService">The localization service.</param>
        /// <param name="id">The identifier.</param>
        /// <remarks>May well be null.</remarks>
        public static ILanguage GetLanguageById(this IContextCache contextCache, ILocalizationService localizationService, int id)
            => contextCache.GetOrCreate(
                "LanguageById." + id,
                () => localizationService.GetLanguageById(id),
                x => "LanguageByIsoCode." + x.IsoCode);

        /// <summary>
        /// Gets or creates the language with an ISO code.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="localizationService">The localization service.</param>
        /// <param name="isoCode">The ISO code.</param>
        /// <remarks>May well be null.</remarks>
        public static ILanguage GetLanguageByIsoCode(this IContextCache contextCache, ILocalizationService localizationService, string isoCode)
            => contextCache.GetOrCreate(
                "LanguageByIsoCode." + isoCode,
                () => localizationService.GetLanguageByIsoCode(isoCode),
                x => "LanguageById." + x.Id);

        #endregion

        #region Macros

        /// <summary>
        /// Gets or creates the macro with an alias.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="macroService">The macro service.</param>
        /// <param name="alias">The alias.</param>
        /// <remarks>May well be null.</remarks>
        public static IMacro GetMacroByAlias(this IContextCache contextCache, IMacroService macroService, string alias)
            => contextCache.GetOrCreate(
                "MacroByAlias." + alias,
                () => macroService.GetByAlias(alias),
                x => "MacroByKey." + x.Id);

        /// <summary>
        /// Gets or creates the macro with a key.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="macroService">The macro service.</param>
        /// <param name="key">The key.</param>
        /// <remarks>May well be null.</remarks>
        public static IMacro GetMacroByKey(this IContextCache contextCache, IMacroService macroService, Guid key)
            => contextCache.GetOrCreate(
                "MacroByKey." + key,
                () => macroService.GetById(key),
                x => "MacroByAlias." + x.Alias);

        #endregion

        #region Media

        /// <summary>
        /// Gets or creates the media with an identifier.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="mediaService">The media service.</param>
        /// <param name="id">The identifier.</param>
        /// <remarks>May well be null.</remarks>
        public static IMedia GetMediaById(this IContextCache contextCache, IMediaService mediaService, int id)
            => contextCache.GetOrCreate(
                "MediaById." + id,
                () => mediaService.GetById(id),
                x => "MediaByKey." + x.Key);

        /// <summary>
        /// Gets or creates the media with a key.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="mediaService">The media service.</param>
        /// <param name="key">The key.</param>
        /// <remarks>May well be null.</remarks>
        public static IMedia GetMediaByKey(this IContextCache contextCache, IMediaService mediaService, Guid key)
            => contextCache.GetOrCreate(
                "MediaByKey." + key,
                () => mediaService.GetById(key),
                x => "MediaById." + x.Id);

        /// <summary>
        /// Gets or creates the media with a path.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="mediaService">The media service.</param>
        /// <param name="mediaPath">The media path.</param>
        /// <remarks>May well be null.</remarks>
        public static IMedia GetMediaByPath(this IContextCache contextCache, IMediaService mediaService, string mediaPath)
            => contextCache.GetOrCreate(
                "MediaByPath." + mediaPath,
                () => mediaService.GetMediaByPath(mediaPath),
                x => "MediaByKey." + x.Key,
                x => "MediaById." + x.Id);

        /// <summary>
        /// Gets or creates the media type with an alias.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="mediaTypeService">The media type service.</param>
        /// <param name="alias">The alias.</param>
        /// <remarks>May well be null.</remarks>
        public static IMediaType GetMediaTypeByAlias(this IContextCache contextCache, IMediaTypeService mediaTypeService, string alias)
            => contextCache.GetOrCreate(
                "MediaTypeByAlias." + alias,
                () => mediaTypeService.Get(alias),
                x => "MediaTypeById." + x.Id,
                x => "MediaTypeByKey." + x.Key);

        /// <summary>
        /// Gets or creates the media type with an identifier.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="mediaTypeService">The media type service.</param>
        /// <param name="id">The identifier.</param>
        /// <remarks>May well be null.</remarks>
        public static IMediaType GetMediaTypeById(this IContextCache contextCache, IMediaTypeService mediaTypeService, int id)
            => contextCache.GetOrCreate(
                "MediaTypeById." + id,
                () => mediaTypeService.Get(id),
                x => "MediaTypeByAlias." + x.Alias,
                x => "MediaTypeByKey." + x.Key);

        /// <summary>
        /// Gets or creates the media type with a key.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="mediaTypeService">The media type service.</param>
        /// <param name="key">The identifier.</param>
        /// <remarks>May well be null.</remarks>
        public static IMediaType GetMediaTypeByKey(this IContextCache contextCache, IMediaTypeService mediaTypeService, Guid key)
            => contextCache.GetOrCreate(
                "MediaTypeByKey." + key,
                () => mediaTypeService.Get(key),
                x => "MediaTypeByAlias." + x.Alias,
                x => "MediaTypeById." + x.Id);

        #endregion

        #region Members

        /// <summary>
        /// Gets or creates the member with an identifier.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="memberService">The member service.</param>
        /// <param name="id">The identifier.</param>
        /// <remarks>May well be null.</remarks>
        public static IMember GetMemberById(this IContextCache contextCache, IMemberService memberService, int id)
            => contextCache.GetOrCreate(
                "MemberById." + id,
                () => memberService.GetById(id),
                x => "MemberByKey." + x.Key);

        /// <summary>
        /// Gets or creates the member with a key.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="memberService">The member service.</param>
        /// <param name="key">The key.</param>
        /// <remarks>May well be null.</remarks>
        public static IMember GetMemberByKey(this IContextCache contextCache, IMemberService memberService, Guid key)
            => contextCache.GetOrCreate(
                "MemberByKey." + key,
                () => memberService.GetByKey(key),
                x => "MemberById." + x.Id);

        /// <summary>
        /// Get or create a list of  member groups with identifiers.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="memberGroupService">The member group service.</param>
        /// <param name="ids">The identifiers.</param>
        /// <remarks>May well contains some nulls.</remarks>
        public static IEnumerable<IMemberGroup> GetMemberGroupsByIds(this IContextCache contextCache, IMemberGroupService memberGroupService, IEnumerable<int> ids)
        {
            // Only groups that were found are added, so the result can be shorter than the input
            // ids and never holds nulls, whatever the cached entries contain.
            var set = new List<IMemberGroup>();

            // Variable sharing intended
            var memberGroupsById = new Lazy<IDictionary<int, IMemberGroup>>(() =>
                memberGroupService.GetByIds(ids).ToDictionary(x => x.Id));

            // Each id is looked up in the cache first; the service is only asked when at least one
            // id misses, and then it is asked once for the whole list. For example, with ids 1, 2
            // and 3 where only 2 is cached, the lazy dictionary is built once and serves both 1
            // and 3.
            foreach (var id in ids)
            {
                // A group that the service did not return yields null from GetValue, and that null
                // is cached under the id key, so a later call for the same id does not query the
                // service again.
                var ivalue = contextCache.GetOrCreate(
                    "MemberGroupById." + id,
                    () => memberGroupsById.Value.GetValue(id),
                    x => "MemberGroupByKey." + x.Key,
                    x => "MemberGroupByName." + x.Name);

                // A cached null, or an entry of another type under the same key, comes back as
                // null here and is skipped rather than added.
                if (ivalue != null)
                    set.Add(ivalue);
            }

            return set;
        }

        /// <summary>
        /// Get or creates a member group with a key.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="memberGroupService">The member group service.</param>
        /// <param name="key">The key.</param>
        /// <remarks>May well be null.</remarks>
        public static IMemberGroup GetMemberGroupByKey(this IContextCache contextCache, IMemberGroupService memberGroupService, Guid key)
            => contextCache.GetOrCreate(
                "MemberGroupByKey." + key,
                () =>
                {
                    // Stays null when no group has the key, and the null result is cached under
                    // the key like any other value.
                    IMemberGroup value = null;

                    // Every group is loaded in one call, so a single miss fills the cache for all
                    // groups by key, id and name. Later lookups by any of those keys then skip the
                    // service.
                    var allGroups = memberGroupService.GetAll();
                    foreach (var group in allGroups)
                    {
                        // The requested group is not written with Create here, because the outer
                        // GetOrCreate stores the returned value under this same key.
                        if (group.Key == key)
                            value = group;
                        else
                            contextCache.Create("MemberGroupByKey." + group.Key, group);
                        // The id and name entries are written for every group, including the
                        // requested one, since the outer call adds no additional keys.
                        contextCache.Create("MemberGroupById." + group.Id, group);
                        contextCache.Create("MemberGroupByName." + group.Name, group);
                    }

                    // Returning null still records a miss for this key; the other groups remain
                    // cached either way.
                    return value;
                });

        /// <summary>
        /// Get or creates a member group with a name.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="memberGroupService">The member group service.</param>
        /// <param name="name">The name.</param>
        /// <remarks>May well be null.</remarks>
        public static IMemberGroup GetMemberGroupByName(this IContextCache contextCache, IMemberGroupService memberGroupService, string name)
            => contextCache.GetOrCreate(
                "MemberGroupByName." + name,
                () => memberGroupService.GetByName(name),
                x => "MemberGroupById." + x.Id,
                x => "MemberGroupByKey." + x.Key);

        /// <summary>
        /// Gets or creates a member type with an alias.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="memberTypeService">The member type service.</param>
        /// <param name="alias">The alias.</param>
        /// <remarks>May well be null.</remarks>
        public static IMemberType GetMemberTypeByAlias(this IContextCache contextCache, IMemberTypeService memberTypeService, string alias)
            => contextCache.GetOrCreate(
                "MemberTypeByAlias." + alias,
                () => memberTypeService.Get(alias),
                x => "MemberTypeById." + x.Id,
                x => "MemberTypeByKey." + x.Key);

        /// <summary>
        /// Gets or creates a member type with an identifier.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="memberTypeService">The member type service.</param>
        /// <param name="id">The identifier.</param>
        /// <remarks>May well be null.</remarks>
        public static IMemberType GetMemberTypeById(this IContextCache contextCache, IMemberTypeService memberTypeService, int id)
            => contextCache.GetOrCreate(
                "MemberTypeById." + id,
                () => memberTypeService.Get(id),
                x => "MemberTypeByAlias." + x.Alias,
                x => "MemberTypeByKey." + x.Key);

        /// <summary>
        /// Gets or creates the member type with a key.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="memberTypeService">The member type service.</param>
        /// <param name="key">The identifier.</param>
        /// <remarks>May well be null.</remarks>
        public static IMemberType GetMemberTypeByKey(this IContextCache contextCache, IMemberTypeService memberTypeService, Guid key)
            => contextCache.GetOrCreate(
                "MemberTypeByKey." + key,
                () => memberTypeService.Get(key),
                x => "MemberTypeByAlias." + x.Alias,
                x => "MemberTypeById." + x.Id);

        #endregion

        #region Relations

        /// <summary>
        /// Gets or creates the set of relations for an artifact based on a relationship identifier.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="artifactRelator">The artifact relator.</param>
        /// <param name="udi">The artifact unique identifier.</param>
        /// <param name="useCacheForAllRelations">A value indicating whether to also cache all encountered relations.</param>
        public static IEnumerable<Relation> GetRelationsByUdi(this IContextCache contextCache, ArtifactRelator artifactRelator, GuidUdi udi, bool useCacheForAllRelations)
            => contextCache.GetOrCreate("RelationsByUdi." + udi, () => artifactRelator.GetRelations(udi, contextCache, useCacheForAllRelations)) ?? Enumerable.Empty<Relation>();

        #endregion

        #region Users

        /// <summary>
        /// Gets or creates the user with an identifier.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="userService">The user service.</param>
        /// <param name="id">The identifier.</param>
        public static IUser GetUserById(this IContextCache contextCache, IUserService userService, int id)
            => contextCache.GetOrCreate(
                "UserById." + id,
                () => userService.GetUserById(id),
                x => "UserByUsername." + x.Username);

        /// <summary>
        /// Gets or creates the user with a username.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="userService">The user service.</param>
        /// <param name="username">The username.</param>
        public static IUser GetUserByUsername(this IContextCache contextCache, IUserService userService, string username)
            => contextCache.GetOrCreate(
                "UserByUsername." + username,
                () => userService.GetByUsername(username),
                x => "UserById." + x.Id);

        #endregion

        #region Helpers

        // Implementation of this extension methods ensures that the factory value
        // is stored in the cache using potentially multiple pre-calculated keys.

        private static T GetOrCreate<T>(this IContextCache contextCache, string key, Func<T> factory, params Func<T, string>[] additionalKeyFactories)
            where T : class
        {
            // A null result is cached under the primary key only; nothing is known from which to
            // build the alternate keys.
            var value = contextCache.GetOrCreate(key, factory);

            // A null array can only come from an explicit null argument; an empty params list
            // simply leaves the loop with nothing to do.
            if (value == null || additionalKeyFactories == null)
                return value;

            // pre-cache the value with alternate keys
            foreach (var additionalKeyFactory in additionalKeyFactories)
            {
                // Each alternate key is built from the loaded value, so a lookup by alias also
                // fills the id and key entries. Later calls through those keys then reuse the same
                // instance. For example, a content type with id 1050 found by alias is also stored
                // under "ContentTypeById.1050".
                var additionalKey = additionalKeyFactory(value);
                // Create overwrites any entry already held under the alternate key with this
                // instance.
                contextCache.Create(additionalKey, value);
            }

            return value;
        }

        #endregion
    }
}
