// Stand-in for the host CMS: the kinds of installation an install step serves.
using System;

namespace Umbraco.Web.Install.Models
{
    /// <summary>
    /// The kinds of installation an install step serves.
    /// </summary>
    [Flags]
    public enum InstallationType
    {
        NewInstall = 1 << 0,
        Upgrade = 1 << 1
    }
}
