/*
 * Extension methods that map Forms entities to GuidUdis, whose entity type string selects the
 * Deploy connector.
 */
using Umbraco.Core;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Core.Models;

namespace Umbraco.Deploy.Forms
{
    public static class UdiGetterExtensions
    {
        public static GuidUdi GetUdi(this Form entity)
        {
            return new GuidUdi("forms-form", entity.Id);
        }

        /// <summary>
        /// A workflow maps to its form's Udi, not its own.
        /// </summary>
        public static GuidUdi GetUdi(this IWorkflow entity)
        {
            return new GuidUdi("forms-form", entity.Form);
        }

        public static GuidUdi GetUdi(this IFieldPreValueSource entity)
        {
            // The id comes from UmbracoFormsCompatibility.GetId rather than a property.
            return new GuidUdi("forms-prevalue", UmbracoFormsCompatibility.GetId(entity));
        }

        public static GuidUdi GetUdi(this IFormDataSource entity)
        {
            return new GuidUdi("forms-datasource", UmbracoFormsCompatibility.GetId(entity));
        }
    }
}
