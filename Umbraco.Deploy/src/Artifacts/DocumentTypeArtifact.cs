using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Models;
using Umbraco.Deploy.Serialization;

namespace Umbraco.Deploy.Artifacts
{
    /// <summary>
    /// Templates are referenced by Guid Udis, because local template ids differ between
    /// environments.
    /// </summary>
    public class DocumentTypeArtifact : ContentTypeArtifactBase
    {
        public DocumentTypeArtifact(GuidUdi udi)
            : base(udi)
        { }

        // for default template and allowed templates: the service deals with the templates id,
        // so we have to convert them into Guid-based Udi - we trust that a template with that
        // id exists locally

        public GuidUdi DefaultTemplate { get; set; }

        public IEnumerable<GuidUdi> AllowedTemplates { get; set; }
    }
}
