// Stand-in for the host CMS: the set of the CMS's services.
namespace Umbraco.Core.Services
{
    /// <summary>
    /// Gives access to the services of the CMS.
    /// </summary>
    public class ServiceContext
    {
        public ServiceContext(
            IContentService contentService = null,
            IMediaService mediaService = null,
            IMemberService memberService = null,
            IContentTypeService contentTypeService = null,
            IMediaTypeService mediaTypeService = null,
            IMemberTypeService memberTypeService = null,
            IDataTypeService dataTypeService = null,
            IFileService fileService = null,
            IEntityService entityService = null,
            ILocalizationService localizationService = null,
            IMacroService macroService = null,
            IRelationService relationService = null,
            IMemberGroupService memberGroupService = null,
            IDomainService domainService = null,
            IPublicAccessService publicAccessService = null,
            IUserService userService = null,
            IKeyValueService keyValueService = null,
            IRedirectUrlService redirectUrlService = null,
            ILocalizedTextService textService = null)
        {
            ContentService = contentService;
            MediaService = mediaService;
            MemberService = memberService;
            ContentTypeService = contentTypeService;
            MediaTypeService = mediaTypeService;
            MemberTypeService = memberTypeService;
            DataTypeService = dataTypeService;
            FileService = fileService;
            EntityService = entityService;
            LocalizationService = localizationService;
            MacroService = macroService;
            RelationService = relationService;
            MemberGroupService = memberGroupService;
            DomainService = domainService;
            PublicAccessService = publicAccessService;
            UserService = userService;
            KeyValueService = keyValueService;
            RedirectUrlService = redirectUrlService;
            TextService = textService;
        }

        public IContentService ContentService { get; }
        public IMediaService MediaService { get; }
        public IMemberService MemberService { get; }
        public IContentTypeService ContentTypeService { get; }
        public IMediaTypeService MediaTypeService { get; }
        public IMemberTypeService MemberTypeService { get; }
        public IDataTypeService DataTypeService { get; }
        public IFileService FileService { get; }
        public IEntityService EntityService { get; }
        public ILocalizationService LocalizationService { get; }
        public IMacroService MacroService { get; }
        public IRelationService RelationService { get; }
        public IMemberGroupService MemberGroupService { get; }
        public IDomainService DomainService { get; }
        public IPublicAccessService PublicAccessService { get; }
        public IUserService UserService { get; }
        public IKeyValueService KeyValueService { get; }
        public IRedirectUrlService RedirectUrlService { get; }
        public ILocalizedTextService TextService { get; }
    }
}
