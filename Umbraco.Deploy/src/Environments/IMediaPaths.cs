/*
 * Obsolete lookup from a media path to its MediaIdent.
 */
using System;

namespace Umbraco.Deploy.Environments
{
    [Obsolete("Used for caching media item lookups <7.8.0 before the cmsMedia table was implemented.")]
    public interface IMediaPaths
    {
        MediaIdent Get(string mediaPath);
    }
}
