// Stand-in for the host CMS: helpers on udis.
using System;

namespace Umbraco.Core
{
    public static class UdiExtensions
    {
        /// <summary>
        /// Ensures that a udi identifies an entity (is not the root of its entity type), and returns it.
        /// </summary>
        public static T EnsureClosed<T>(this T udi)
            where T : Udi
        {
            if (udi == null) throw new ArgumentNullException(nameof(udi));
            if (udi.IsRoot) throw new Exception($"Udi \"{udi}\" is not closed.");
            return udi;
        }
    }
}
