// Stand-in for the host CMS: where a back-office tree is used.
using System;

namespace Umbraco.Web.Trees
{
    /// <summary>
    /// Where a tree is used: in its section's main tree, in dialogs, or both.
    /// </summary>
    [Flags]
    public enum TreeUse
    {
        None = 0,
        Main = 1,
        Dialog = 2
    }
}
