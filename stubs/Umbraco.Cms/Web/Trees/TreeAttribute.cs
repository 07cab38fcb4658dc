// Stand-in for the host CMS: declares a back-office tree on its controller.
using System;

namespace Umbraco.Web.Trees
{
    /// <summary>
    /// Declares the tree that a tree controller renders: its section and alias.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class TreeAttribute : Attribute
    {
        public TreeAttribute(string sectionAlias, string treeAlias)
        {
            SectionAlias = sectionAlias;
            TreeAlias = treeAlias;
        }

        /// <summary>The alias of the section the tree belongs to.</summary>
        public string SectionAlias { get; }

        /// <summary>The alias of the tree.</summary>
        public string TreeAlias { get; }

        /// <summary>Where the tree is used; main tree by default.</summary>
        public TreeUse TreeUse { get; set; } = TreeUse.Main;
    }
}
