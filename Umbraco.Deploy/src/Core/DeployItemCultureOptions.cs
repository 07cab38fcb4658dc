/*
 * Carries one optional release date, set once by the constructor and read-only afterwards.
 */
using System;

namespace Umbraco.Deploy.Core
{
    public class DeployItemCultureOptions
    {
        public DeployItemCultureOptions(DateTime? releaseDate)
        {
            ReleaseDate = releaseDate;
        }

        public DateTime? ReleaseDate { get; }
    }
}
