// Stand-in for the host CMS: puts a controller in a plugin area (its route prefix).
using System;

namespace Umbraco.Web.Mvc
{
    /// <summary>
    /// Puts a controller in a plugin area: it is routed under <c>{umbraco}/{area}/...</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class PluginControllerAttribute : Attribute
    {
        public PluginControllerAttribute(string areaName)
        {
            if (string.IsNullOrWhiteSpace(areaName)) throw new ArgumentException("The area name cannot be empty.", nameof(areaName));
            AreaName = areaName;
        }

        /// <summary>The name of the plugin area.</summary>
        public string AreaName { get; }
    }
}
