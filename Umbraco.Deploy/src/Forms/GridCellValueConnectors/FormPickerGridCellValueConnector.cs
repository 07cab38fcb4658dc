/*
 * A grid cell connector for controls whose view path ends with formpicker.html. GetValue reads the
 * form Guid at macroParamsDictionary.FormGuid and adds a forms-form Udi dependency in Match mode
 * unless one with that Udi is already present. It then returns the cell JSON unchanged. A missing
 * token, an empty token or a Guid that does not parse gives null. SetValue parses the text of the
 * stored value back into a JToken.
 */
using Newtonsoft.Json.Linq;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Models.GridValue;
using Umbraco.Deploy.Connectors.GridCellValueConnectors;
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Forms.GridCellValueConnectors
{
    public class FormPickerGridCellValueConnector : GridCellValueConnectorBase2
    {
        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public FormPickerGridCellValueConnector() { }

        public FormPickerGridCellValueConnector(IEntityService entityService, ILocalLinkParser localLinkParser) : base(entityService, localLinkParser) { }

        public override bool IsConnector(string view)
        {
            // The default string EndsWith comparison is case-sensitive, so a view ending in
            // "FormPicker.html" does not match.
            return view.EndsWith("formpicker.html");
        }

        public override string GetValue(GridControl control, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            // A null value or a token with no children, such as an empty object, gives no artifact
            // value.
            if (control.Value == null || control.Value.HasValues == false) return null;

            var formGuidToken = control.Value.SelectToken("macroParamsDictionary.FormGuid");
            if (formGuidToken == null) return null;

            Guid formGuid = Guid.Empty;
            // The return value is ignored because a failed parse leaves formGuid as Guid.Empty,
            // which the next check rejects.
            Guid.TryParse(formGuidToken.ToString(), out formGuid);

            if (formGuid == Guid.Empty) return null;

            // add the selected form as a dependency
            var pickedFormUdi = Udi.Create("forms-form", formGuid);
            // Skips adding the dependency if one with the same Udi is already in the collection,
            // so the same form is not listed twice.
            if (dependencies.SingleOrDefault(x => x.Udi == pickedFormUdi) == null)
            {
                dependencies.Add(new ArtifactDependency(pickedFormUdi, false, ArtifactDependencyMode.Match));
            }
            // The cell JSON is returned unchanged. Only the dependency list is affected.
            return control.Value.ToString();
        }

        public override void SetValue(GridControl control, IContextCache contextCache)
        {
            if (string.IsNullOrWhiteSpace(control.Value.ToString()))
                return;

            // Re-parses the token's text. If the stored value is a string token that holds
            // serialized JSON, its ToString gives the raw JSON, which becomes structured JSON
            // again here.
            control.Value = JToken.Parse(control.Value.ToString());
        }
    }
}
