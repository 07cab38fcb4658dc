using System.Collections.Generic;

namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// A restore request that adds a list of nodes, each with an id, Udi, tree alias, descendants
    /// flag and optional explicit selector.
    /// </summary>
    public class PartialRestoreModel : RestoreModel
    {
        public List<PartialRestoreNodeModel> RestoreNodes { get; set; }

        public class PartialRestoreNodeModel
        {
            public string Id { get; set; }
            public string Udi { get; set; }
            public bool IncludeDescendants { get; set; }
            public string Selector { get; set; }
            public string TreeAlias { get; set; }

            /// <summary>
            /// A non-empty Selector always wins. Otherwise the flag picks "this-and-descendants"
            /// when true and "this" when false, so an empty string counts as unset.
            /// </summary>
            internal string GetSelector()
            {
                if (!string.IsNullOrEmpty(Selector))
                {
                    return Selector;
                }

                return IncludeDescendants
                    ? "this-and-descendants"
                    : "this";
            }
        }
    }
}
