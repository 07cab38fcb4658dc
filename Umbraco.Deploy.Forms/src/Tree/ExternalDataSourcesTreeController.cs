/*
 * Registers three dialog-only trees in the deploy section, each a thin subclass of
 * ExternalTreeControllerBase that differs only in the entity type it asks a remote workspace for:
 * forms-datasource, forms-form or forms-prevalue.
 */
using System.Net.Http.Formatting;
using System.Web.Http.ModelBinding;
using Umbraco.Deploy.Environments;
using Umbraco.Web.Trees;
using Umbraco.Web.WebApi.Filters;

namespace Umbraco.Deploy.Forms.Tree
{
    [Umbraco.Web.Trees.Tree("deploy", "externalDataSources", TreeUse = TreeUse.Dialog)]
    public class ExternalDataSourcesTreeController : ExternalTreeControllerBase
    {
        /// <summary>
        /// The entity type string is stored by the base class and passed unchanged to GetEntityTree
        /// for every node request, so it alone decides which remote tree this controller shows.
        /// </summary>
        public ExternalDataSourcesTreeController(IExtractEnvironmentInfo environmentInfoExtractor)
            : base(environmentInfoExtractor, "forms-datasource")
        {
        }
    }

    [Umbraco.Web.Trees.Tree("deploy", "externalForms", TreeUse = TreeUse.Dialog)]
    public class ExternalFormsTreeController : ExternalTreeControllerBase
    {
        public ExternalFormsTreeController(IExtractEnvironmentInfo environmentInfoExtractor)
            : base(environmentInfoExtractor, "forms-form")
        {
        }
    }

    [Umbraco.Web.Trees.Tree("deploy", "externalPreValueSources", TreeUse = TreeUse.Dialog)]
    public class ExternalPreValueSourcesTreeController : ExternalTreeControllerBase
    {
        public ExternalPreValueSourcesTreeController(IExtractEnvironmentInfo environmentInfoExtractor)
            : base(environmentInfoExtractor, "forms-prevalue")
        {
        }
    }
}
