using Newtonsoft.Json.Linq;
using System;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Models.GridValue;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Deploy.Forms.GridCellValueConnectors
{
    /// <summary>
    /// Handles grid cells whose view ends in "formpicker.html" and records the picked form as a
    /// dependency.
    /// </summary>
    public class FormPickerGridCellValueConnector : GridCellValueConnectorBase
    {
        public override bool IsConnector(string view)
        {
            return view.EndsWith("formpicker.html");
        }

        /// <summary>
        /// Gets the value and returns it as a string (so that it can be stored in XML), 
        /// and may update the GridValue's property raw value, which will be the value
        /// that will be stored by Umbraco at the end of the package installation.
        /// </summary>
        public override string GetValue(GridControl control, Property property, ICollection<ArtifactDependency> dependencies)
        {
            // An empty cell produces null and adds no dependency.
            if (control.Value == null || control.Value.HasValues == false)
            {
                return null;
            }

            // The form id lives in the macro parameters, for example
            // {"macroParamsDictionary":{"FormGuid":"..."}}.
            JToken pickedFormJToken = control.Value.SelectToken("macroParamsDictionary.FormGuid");

            if(pickedFormJToken == null)
            {
                return null;
            }

            Guid formId = Guid.Empty;

            // An unparsable FormGuid leaves formId empty, so the cell exports as null.
            Guid.TryParse(pickedFormJToken.ToString(), out formId);

            if(formId == Guid.Empty)
            {
                return null;
            }

            var pickedFormUdi = Udi.Create("forms-form", formId);

            // Check if the dependency isn't added yet
            if (dependencies.SingleOrDefault(x => x.Udi == pickedFormUdi) == null)
            {
                dependencies.Add(new ArtifactDependency(pickedFormUdi, false, ArtifactDependencyMode.Exist));
            }

            // The whole cell JSON is returned unchanged, because the form Guid needs no remapping
            // between environments.
            return control.Value.ToString();
        }

        /// <summary>
        /// Sets the imported value, optionally updating the value and updating the GridValue's
        /// property raw value, which will be the value that will be stored by Umbraco at the
        /// end of the package installation.
        /// </summary>
        public override void SetValue(GridControl control, Property property)
        {
            // A blank value is left as it is rather than parsed, since parsing empty text would
            // throw.
            if (string.IsNullOrWhiteSpace(control.Value.ToString()))
            {
                return;
            }

            // Round-trips the value through its string form so that the control holds a parsed
            // JToken again.
            control.Value = JToken.Parse(control.Value.ToString());
        }
    }
}
