/*
 * Translates a form picker property value for Deploy. On export it reads the stored value as a
 * form GUID, records the picked form as a dependency and returns the GUID text. On import it
 * writes the value back to the content property unchanged.
 */
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.PropertyEditors;
using Umbraco.Core.Services;
using System.Collections.Generic;
using System.Linq;
using System;
using Newtonsoft.Json.Linq;


namespace Umbraco.Deploy.Forms.ValueConnectors
{
    public class FormPickerValueConnector : IValueConnector
    {
        public string GetValue(Property property, ICollection<ArtifactDependency> dependencies)
        {
            if(property?.Value == null)
            {
                return string.Empty;
            }

            Guid formId = Guid.Empty;

            // A value that is not a GUID leaves formId at Guid.Empty, so it is treated like no
            // selection and yields an empty string.
            Guid.TryParse(property.Value.ToString(), out formId);

            if(formId == Guid.Empty)
            {
                return string.Empty;
            }

            var pickedFormUdi = new GuidUdi("forms-form", formId);

            // Check if the dependency isn't added yet
            if (dependencies.SingleOrDefault(x => x.Udi == pickedFormUdi) == null)
            {
                dependencies.Add(new ArtifactDependency(pickedFormUdi, false, ArtifactDependencyMode.Exist));
            }

            // Returns the GUID as formatted by Guid.ToString (hyphenated, lowercase), not the raw
            // stored text.
            return formId.ToString();
        }

        public void SetValue(IContentBase content, string alias, string value)
        {
            content.SetValue(alias, value);
        }

        public IEnumerable<string> PropertyEditorAliases { get { return new[] { "UmbracoForms.FormPicker" }; } }
    }
}
