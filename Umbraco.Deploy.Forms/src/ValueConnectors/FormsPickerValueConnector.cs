/*
 * Carries UmbracoForms.FormPicker property values through deployment. On export, a value that is a
 * non-empty string holding a Guid is written out as that Guid's string and recorded as a
 * dependency on the picked form. Any other value exports as null. On import, a non-empty string is
 * returned as it is, and anything else becomes null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Connectors.ValueConnectors;

namespace Umbraco.Deploy.Forms.ValueConnectors
{
    public class FormsPickerValueConnector : ValueConnectorBase
    {
        public sealed override IEnumerable<string> PropertyEditorAliases { get; } = new [] { "UmbracoForms.FormPicker" };

        public sealed override string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            if (!TryParseValue(value, out var pickerFormId))
            {
                return null;
            }

            // The dependency is keyed by a forms-form Guid UDI, the same entity type the external
            // forms tree lists.
            var pickedFormUdi = new GuidUdi("forms-form", pickerFormId);
            AddDependency(dependencies, pickedFormUdi);

            // Guid.ToString uses the lower-case hyphenated format, so an upper-case value or one
            // in braces is normalised, e.g. "{ABC...}" becomes "abc...".
            return pickerFormId.ToString();
        }

        public sealed override object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache)
        {
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            return null;
        }

        private static bool TryParseValue(object value, out Guid pickerFormId)
        {
            if (value == null)
            {
                pickerFormId = Guid.Empty;
                return false;
            }

            var valueType = value.GetType();
            // Only an exact string type passes this check, so a boxed Guid or any other type
            // exports as null.
            if (valueType == typeof(string) == false)
            {
                pickerFormId = Guid.Empty;
                return false;
            }

            var s = value as string;
            if (string.IsNullOrEmpty(s))
            {
                pickerFormId = Guid.Empty;
                return false;
            }

            return Guid.TryParse(s, out pickerFormId);
        }

        private static void AddDependency(ICollection<ArtifactDependency> dependencies, GuidUdi pickedFormUdi)
        {
            // Existing dependencies are checked by UDI, so a form picked more than once is
            // recorded only once.
            if (!dependencies.Any(x => x.Udi == pickedFormUdi))
            {
                dependencies.Add(new ArtifactDependency(pickedFormUdi, false, ArtifactDependencyMode.Exist));
            }
        }
    }
}
