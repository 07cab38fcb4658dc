// Stand-in for the host CMS: the interfaces of the services that keep the CMS's entities.
using System;
using System.Collections.Generic;
using System.IO;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Models.Membership;

namespace Umbraco.Core.Services
{
    /// <summary>
    /// The outcome of a service operation.
    /// </summary>
    public enum OperationResultType
    {
        Success,
        FailedCancelledByEvent,
        FailedCannot,
        FailedDuplicateKey,
        FailedExceptionThrown
    }

    /// <summary>
    /// The result of a service operation.
    /// </summary>
    public class OperationResult
    {
        /// <summary>
        /// This stub's result carries only its type, whereas Umbraco's operation results also carry
        /// the event messages raised during the operation.
        /// </summary>
        public OperationResult(OperationResultType result)
        {
            Result = result;
        }

        public OperationResultType Result { get; }

        public bool Success => Result == OperationResultType.Success;

        internal static OperationResult Succeed() => new OperationResult(OperationResultType.Success);

        internal static Attempt<OperationResult> Attempt(OperationResultType result, Exception exception = null)
            => new Attempt<OperationResult>(result == OperationResultType.Success, new OperationResult(result), exception);
    }

    /// <summary>
    /// Keeps strings by key, in the umbracoKeyValue table.
    /// </summary>
    public interface IKeyValueService
    {
        /// <summary>
        /// Gets the value of a key, or null.
        /// </summary>
        string GetValue(string key);

        void SetValue(string key, string value);
    }

    public interface IContentService
    {
        IContent GetById(int id);
        IContent GetById(Guid key);
        IContent GetBlueprintById(int id);
        IContent GetBlueprintById(Guid id);
        IEnumerable<IContent> GetPagedChildren(int id, long pageIndex, int pageSize, out long totalRecords);
        IEnumerable<IContent> GetPagedDescendants(int id, long pageIndex, int pageSize, out long totalRecords);
        IEnumerable<IContent> GetBlueprintsForContentTypes(params int[] contentTypeId);
        IEnumerable<IContent> GetRootContent();
        IContent GetParent(int id);
        OperationResult Save(IContent content, int userId = -1, bool raiseEvents = true);
        void SaveBlueprint(IContent content, int userId = -1);
        OperationResult SaveAndPublish(IContent content, string culture = "*", int userId = -1, bool raiseEvents = true);
        OperationResult Unpublish(IContent content, string culture = "*", int userId = -1);
        void Move(IContent content, int parentId, int userId = -1);
    }

    public interface IMediaService
    {
        IMedia GetById(int id);
        IMedia GetById(Guid key);
        IEnumerable<IMedia> GetPagedChildren(int id, long pageIndex, int pageSize, out long totalRecords);
        IEnumerable<IMedia> GetPagedDescendants(int id, long pageIndex, int pageSize, out long totalRecords);
        IEnumerable<IMedia> GetRootMedia();
        IMedia GetMediaByPath(string mediaPath);
        Attempt<OperationResult> Save(IMedia media, int userId = -1, bool raiseEvents = true);
        Attempt<OperationResult> Move(IMedia media, int parentId, int userId = -1);
        Stream GetMediaFileContentStream(string filepath);
        long GetMediaFileSize(string filepath);
        void SetMediaFileContent(string filepath, Stream content);
    }

    public interface IMemberService
    {
        IMember GetById(int id);
        IMember GetByKey(Guid key);
        IEnumerable<IMember> GetAll(long pageIndex, int pageSize, out long totalRecords);
        IEnumerable<IMember> GetAllMembers(params int[] ids);
        IEnumerable<IMember> GetMembersByMemberType(string memberTypeAlias);
        void Save(IMember member, bool raiseEvents = true);
        void AssignRoles(string[] usernames, string[] roleNames);
        void DissociateRoles(string[] usernames, string[] roleNames);
    }

    public interface IContentTypeService
    {
        IContentType Get(int id);
        IContentType Get(Guid key);
        IContentType Get(string alias);
        IEnumerable<IContentType> GetAll(params int[] ids);
        IEnumerable<IContentType> GetChildren(int id);
        void Save(IContentType item, int userId = -1);
        Attempt<OperationResult> Move(IContentType moving, int containerId);
        EntityContainer GetContainer(int containerId);
        EntityContainer GetContainer(Guid containerId);
        IEnumerable<EntityContainer> GetContainers(int[] containerIds);
        IEnumerable<EntityContainer> GetContainers();
        Attempt<OperationResult> SaveContainer(EntityContainer container, int userId = -1);
    }

    public interface IMediaTypeService
    {
        IMediaType Get(int id);
        IMediaType Get(Guid key);
        IMediaType Get(string alias);
        IEnumerable<IMediaType> GetAll(params int[] ids);
        IEnumerable<IMediaType> GetChildren(int id);
        void Save(IMediaType item, int userId = -1);
        Attempt<OperationResult> Move(IMediaType moving, int containerId);
        EntityContainer GetContainer(int containerId);
        EntityContainer GetContainer(Guid containerId);
        IEnumerable<EntityContainer> GetContainers(int[] containerIds);
        IEnumerable<EntityContainer> GetContainers();
        Attempt<OperationResult> SaveContainer(EntityContainer container, int userId = -1);
    }

    public interface IMemberTypeService
    {
        IMemberType Get(int id);
        IMemberType Get(Guid key);
        IMemberType Get(string alias);
        IEnumerable<IMemberType> GetAll(params int[] ids);
        void Save(IMemberType item, int userId = -1);
    }

    public interface IDataTypeService
    {
        IDataType GetDataType(int id);
        IDataType GetDataType(Guid id);
        IDataType GetDataType(string name);
        IEnumerable<IDataType> GetAll(params int[] ids);
        void Save(IDataType dataType, int userId = -1);
        EntityContainer GetContainer(int containerId);
        EntityContainer GetContainer(Guid containerId);
        IEnumerable<EntityContainer> GetContainers(int[] containerIds);
        IEnumerable<EntityContainer> GetContainers();
        Attempt<OperationResult> SaveContainer(EntityContainer container, int userId = -1);
    }

    public interface IFileService
    {
        ITemplate GetTemplate(int id);
        ITemplate GetTemplate(Guid id);
        ITemplate GetTemplate(string alias);
        IEnumerable<ITemplate> GetTemplates(params string[] aliases);
        IEnumerable<ITemplate> GetTemplateChildren(int masterTemplateId);
        IEnumerable<ITemplate> GetTemplateDescendants(int masterTemplateId);
        void SaveTemplate(ITemplate template, int userId = -1);
        Stylesheet GetStylesheetByName(string name);
        IPartialView GetPartialViewMacro(string path);
        Stream GetTemplateFileContentStream(string filepath);
        long GetTemplateFileSize(string filepath);
        void SetTemplateFileContent(string filepath, Stream content);
        Stream GetPartialViewFileContentStream(string filepath);
        long GetPartialViewFileSize(string filepath);
        void SetPartialViewFileContent(string filepath, Stream content);
        Stream GetPartialViewMacroFileContentStream(string filepath);
        long GetPartialViewMacroFileSize(string filepath);
        void SetPartialViewMacroFileContent(string filepath, Stream content);
        Stream GetScriptFileContentStream(string filepath);
        long GetScriptFileSize(string filepath);
        void SetScriptFileContent(string filepath, Stream content);
        Stream GetStylesheetFileContentStream(string filepath);
        long GetStylesheetFileSize(string filepath);
        void SetStylesheetFileContent(string filepath, Stream content);
    }

    public interface IEntityService
    {
        IEntitySlim Get(Guid key);
        bool Exists(Guid key);
        IEnumerable<IEntitySlim> GetChildren(int parentId);
        IEnumerable<IEntitySlim> GetChildren(int parentId, UmbracoObjectTypes objectType);
        Attempt<int> GetId(Guid key, UmbracoObjectTypes objectType);
        Attempt<int> GetId(Udi udi);
        Attempt<Guid> GetKey(int id, UmbracoObjectTypes objectType);
        int ReserveId(Guid key);
    }

    public interface ILocalizationService
    {
        IDictionaryItem GetDictionaryItemById(int id);
        IDictionaryItem GetDictionaryItemById(Guid id);
        IDictionaryItem GetDictionaryItemByKey(string key);
        IEnumerable<IDictionaryItem> GetDictionaryItemChildren(Guid parentId);
        IEnumerable<IDictionaryItem> GetDictionaryItemDescendants(Guid? parentId);
        IEnumerable<IDictionaryItem> GetRootDictionaryItems();
        Dictionary<string, Guid> GetDictionaryItemKeyMap();
        void Save(IDictionaryItem dictionaryItem, int userId = -1);
        void Save(ILanguage language, int userId = -1);
        IEnumerable<ILanguage> GetAllLanguages();
        ILanguage GetLanguageById(int id);
        ILanguage GetLanguageByIsoCode(string isoCode);
        int? GetDefaultLanguageId();
    }

    public interface IMacroService
    {
        IEnumerable<IMacro> GetAll(params int[] ids);
        IMacro GetById(int id);
        IMacro GetById(Guid id);
        IMacro GetByAlias(string alias);
        void Save(IMacro macro, int userId = -1);
    }

    public interface IRelationService
    {
        IEnumerable<IRelationType> GetAllRelationTypes(params int[] ids);
        IRelationType GetRelationTypeById(int id);
        IRelationType GetRelationTypeById(Guid id);
        IRelationType GetRelationTypeByAlias(string alias);
        IEnumerable<IRelation> GetAllRelations(params int[] ids);
        IEnumerable<IRelation> GetByParentOrChildId(int id);
        void Save(IRelation relation);
        void Save(IRelationType relationType);
        void Delete(IRelation relation);
    }

    public interface IMemberGroupService
    {
        IEnumerable<IMemberGroup> GetAll();
        IMemberGroup GetById(int id);
        IEnumerable<IMemberGroup> GetByIds(IEnumerable<int> ids);
        IMemberGroup GetByName(string name);
        void Save(IMemberGroup memberGroup, bool raiseEvents = true);
    }

    public interface IDomainService
    {
        IDomain GetById(int id);
        IEnumerable<IDomain> GetAssignedDomains(int contentId, bool includeWildcards);
        Attempt<OperationResult> Save(IDomain domainEntity);
        Attempt<OperationResult> Delete(IDomain domain);
    }

    public interface IPublicAccessService
    {
        IEnumerable<PublicAccessEntry> GetAll();
        Attempt<OperationResult> Save(PublicAccessEntry entry);
    }

    public interface IUserService
    {
        IUser GetByUsername(string username);
        IUser GetByEmail(string email);
        IUser GetUserById(int id);
        IEnumerable<IUserGroup> GetAllUserGroups(params int[] ids);
        IUserGroup GetUserGroupByAlias(string alias);
        void Save(IUserGroup userGroup, int[] userIds = null, bool raiseEvents = true);

        /// <summary>
        /// Saves a user's name, login, e-mail, state and last sign-in.
        /// </summary>
        void Save(IUser user);

        /// <summary>
        /// Gets whether the password is that of the user with the given user name.
        /// </summary>
        bool ValidateCredentials(string username, string password);
    }

    /// <summary>
    /// Localizes the back-office texts.
    /// </summary>
    public interface ILocalizedTextService
    {
        /// <summary>
        /// Gets the text of a key in an area, in the current UI culture, or "[alias]" when there is none.
        /// </summary>
        string Localize(string area, string alias);
    }

    public interface IRedirectUrlService
    {
        void Register(string url, Guid contentKey, string culture = null);
    }
}
