// Stand-in for the host CMS: the member type service.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IMemberTypeService"/>: keeps the member types, with the member permissions of
    /// their property types.
    /// </summary>
    public class MemberTypeService : ContentTypeServiceBase<IMemberTypeService, IMemberType>, IMemberTypeService
    {
        private static readonly Guid MemberTypeObjectType = ObjectTypes.GetGuid(UmbracoObjectTypes.MemberType);

        public MemberTypeService(IScopeProvider scopeProvider)
            : base(scopeProvider)
        { }

        protected override Guid ObjectType => MemberTypeObjectType;

        protected override IMemberType Create(int parentId) => new MemberType(parentId);

        private protected override void WriteExtra(IMemberType item, ContentTypeData data)
        {
            data.MemberPermissions = item.CompositionPropertyTypes
                .Select(x => new ContentTypeData.MemberAccess
                {
                    Alias = x.Alias,
                    CanEdit = item.MemberCanEditProperty(x.Alias),
                    CanView = item.MemberCanViewProperty(x.Alias),
                    IsSensitive = item.IsSensitiveProperty(x.Alias)
                })
                .Where(x => x.CanEdit || x.CanView || x.IsSensitive)
                .ToList();
        }

        private protected override void ReadExtra(IMemberType item, ContentTypeData data)
        {
            foreach (var access in data.MemberPermissions ?? new List<ContentTypeData.MemberAccess>())
            {
                if (!item.PropertyTypeExists(access.Alias)) continue;
                item.SetMemberCanEditProperty(access.Alias, access.CanEdit);
                item.SetMemberCanViewProperty(access.Alias, access.CanView);
                item.SetIsSensitiveProperty(access.Alias, access.IsSensitive);
            }
        }
    }
}
