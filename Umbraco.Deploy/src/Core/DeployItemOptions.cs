/*
 * Stores deploy options per culture, keyed by the lower-cased culture name. It also holds an
 * item-wide release date that is used when a culture has no date of its own.
 */
using System;
using System.Collections.Generic;

namespace Umbraco.Deploy.Core
{
    public class DeployItemOptions
    {
        public Dictionary<string, DeployItemCultureOptions> Cultures { get; set; } = new Dictionary<string, DeployItemCultureOptions>();

        public DateTime? ReleaseDate { get; set; }

        public void AddCulture(string culture, DateTime? releaseDate)
        {
            // Lower-casing makes "en-US" and "en-us" share one entry. A repeated culture keeps its
            // first release date.
            var cultureKey = culture.ToLowerInvariant();

            if (!Cultures.ContainsKey(cultureKey))
            {
                Cultures.Add(cultureKey, new DeployItemCultureOptions(releaseDate));
            }
        }

        /// <summary>
        /// The key is not lower-cased here, so callers must pass it in the same form AddCulture
        /// stored.
        /// </summary>
        public bool TryGetReleaseDateForCulture(string cultureKey, out DateTime? releaseDate)
        {
            if (Cultures.TryGetValue(cultureKey, out var cultureOptions))
            {
                if (cultureOptions.ReleaseDate != null)
                {
                    releaseDate = cultureOptions.ReleaseDate;
                    return true;
                }
            }

            // This is reached for an unknown culture or a null culture date. It returns false only
            // when both dates are null.
            releaseDate = ReleaseDate;
            return releaseDate != null;
        }
    }
}
