// Stand-in for the host CMS: the media type service.
using System;
using Umbraco.Core.Models;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IMediaTypeService"/>: keeps the media types and their containers.
    /// </summary>
    public class MediaTypeService : ContentTypeServiceBase<IMediaTypeService, IMediaType>, IMediaTypeService
    {
        private static readonly Guid MediaTypeObjectType = ObjectTypes.GetGuid(UmbracoObjectTypes.MediaType);

        public MediaTypeService(IScopeProvider scopeProvider)
            : base(scopeProvider)
        { }

        protected override Guid ObjectType => MediaTypeObjectType;

        protected override IMediaType Create(int parentId) => new MediaType(parentId);
    }
}
