// Stand-in for the host CMS: the document type service.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IContentTypeService"/>: keeps the document types, with their allowed and default
    /// templates, and their containers.
    /// </summary>
    public class ContentTypeService : ContentTypeServiceBase<IContentTypeService, IContentType>, IContentTypeService
    {
        private static readonly Guid DocumentType = ObjectTypes.GetGuid(UmbracoObjectTypes.DocumentType);

        private readonly IFileService _fileService;

        public ContentTypeService(IScopeProvider scopeProvider, IFileService fileService)
            : base(scopeProvider)
        {
            _fileService = fileService;
        }

        protected override Guid ObjectType => DocumentType;

        protected override IContentType Create(int parentId) => new ContentType(parentId);

        private protected override void WriteExtra(IContentType item, ContentTypeData data)
        {
            // Allowed templates and the default go into the json schema here, whereas Umbraco
            // keeps them as cmsDocumentType rows with one flagged as default.
            data.AllowedTemplates = item.AllowedTemplates.Where(x => x.HasIdentity).Select(x => x.Id).ToList();
            data.DefaultTemplateId = item.DefaultTemplateId;
        }

        private protected override void ReadExtra(IContentType item, ContentTypeData data)
        {
            var templates = (data.AllowedTemplates ?? new List<int>()).Select(_fileService.GetTemplate).Where(x => x != null).ToList();
            item.AllowedTemplates = templates;
            item.SetDefaultTemplate(templates.FirstOrDefault(x => x.Id == data.DefaultTemplateId));
        }
    }
}
