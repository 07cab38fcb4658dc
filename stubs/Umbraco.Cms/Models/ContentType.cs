// Stand-in for the host CMS: document, media and member types.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// A document type, with its allowed and default templates.
    /// </summary>
    public class ContentType : ContentTypeCompositionBase, IContentType
    {
        private List<ITemplate> _allowedTemplates = new List<ITemplate>();
        private ITemplate _defaultTemplate;

        public ContentType(int parentId)
            : base(parentId)
        { }

        public override bool SupportsPublishing => true;

        public IEnumerable<ITemplate> AllowedTemplates
        {
            get => _allowedTemplates;
            // Setting the allowed templates records no change in this stub, unlike Umbraco, whose
            // entities track which properties have changed.
            set
            {
                _allowedTemplates = value?.ToList() ?? new List<ITemplate>();
                if (_defaultTemplate != null && _allowedTemplates.All(x => x.Id != _defaultTemplate.Id))
                    _defaultTemplate = null;
            }
        }

        public ITemplate DefaultTemplate => _defaultTemplate;

        public int DefaultTemplateId => _defaultTemplate?.Id ?? 0;

        /// <summary>
        /// Sets the default template, adding it to the allowed templates; null clears it.
        /// </summary>
        public void SetDefaultTemplate(ITemplate template)
        {
            _defaultTemplate = template;
            if (template != null && _allowedTemplates.All(x => x.Id != template.Id))
                _allowedTemplates.Add(template);
        }
    }

    /// <summary>
    /// A media type.
    /// </summary>
    public class MediaType : ContentTypeCompositionBase, IMediaType
    {
        public MediaType(int parentId)
            : base(parentId)
        { }

        public override bool SupportsPublishing => false;
    }

    /// <summary>
    /// A member type, with the member permissions of its property types.
    /// </summary>
    public class MemberType : ContentTypeCompositionBase, IMemberType
    {
        private readonly Dictionary<string, MemberTypePropertyProfileAccess> _access
            = new Dictionary<string, MemberTypePropertyProfileAccess>(StringComparer.OrdinalIgnoreCase);

        public MemberType(int parentId)
            : base(parentId)
        { }

        public override bool SupportsPublishing => false;

        public bool MemberCanEditProperty(string propertyTypeAlias)
            => _access.TryGetValue(propertyTypeAlias, out var a) && a.IsEditable;

        public bool MemberCanViewProperty(string propertyTypeAlias)
            => _access.TryGetValue(propertyTypeAlias, out var a) && a.IsVisible;

        public bool IsSensitiveProperty(string propertyTypeAlias)
            => _access.TryGetValue(propertyTypeAlias, out var a) && a.IsSensitive;

        public void SetMemberCanEditProperty(string propertyTypeAlias, bool value)
            => Access(propertyTypeAlias).IsEditable = value;

        public void SetMemberCanViewProperty(string propertyTypeAlias, bool value)
            => Access(propertyTypeAlias).IsVisible = value;

        public void SetIsSensitiveProperty(string propertyTypeAlias, bool value)
            => Access(propertyTypeAlias).IsSensitive = value;

        private MemberTypePropertyProfileAccess Access(string alias)
        {
            if (!PropertyTypeExists(alias)) throw new ArgumentException($"No property type with alias \"{alias}\".", nameof(alias));
            if (!_access.TryGetValue(alias, out var a))
                _access[alias] = a = new MemberTypePropertyProfileAccess();
            return a;
        }

        private class MemberTypePropertyProfileAccess
        {
            public bool IsVisible { get; set; }

            public bool IsEditable { get; set; }

            public bool IsSensitive { get; set; }
        }
    }
}
