/*
 * Holds the registration data for one entity type: its options, an optional tree alias, and
 * delegates for matching route paths and node ids, parsing entity ids, reaching a remote tree and
 * listing entities. The constructors are private, so creation goes through the static factories.
 * WithName leaves the tree alias and all delegates null. The WithTree overloads take more
 * delegates as they grow, and fill the ones they don't take with null or with always-true
 * matchers. The delegate setters are private and are assigned only in the factories' object
 * initializers, so outside code can't change them after construction.
 */
using System;
using System.Collections.Generic;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Mvc;

namespace Umbraco.Deploy.Transfer
{
    /// <summary>
    /// Registration record for one transferable entity type. Instances are built only through the
    /// WithName and WithTree factories.
    /// </summary>
    public class DeployRegisteredEntityTypeDetail : DeployRegisteredEntityTypeDetailBase
    {
        /// <summary>
        /// Extra entity types reported under this detail's name in the name map, unless they are
        /// already registered on their own.
        /// </summary>
        public HashSet<string> GroupingEntityTypes { get; } = new HashSet<string>();

        /// <summary>
        /// Passes entity type, name and flag to the base constructor and stores only the options,
        /// so TreeAlias stays null on this path, which is the one WithName uses.
        /// </summary>
        private DeployRegisteredEntityTypeDetail(string entityType, string name, DeployRegisteredEntityTypeDetailOptions options, bool isUmbracoEntity)
            : base(entityType, name, isUmbracoEntity)
        {
            Options = options;
        }

        /// <summary>
        /// Chains to the first constructor so Options is set before TreeAlias; every WithTree
        /// factory goes through this constructor.
        /// </summary>
        private DeployRegisteredEntityTypeDetail(string entityType, string name, DeployRegisteredEntityTypeDetailOptions options, bool isUmbracoEntity, string treeAlias)
            : this(entityType, name, options, isUmbracoEntity)
        {
            TreeAlias = treeAlias;
        }

        public DeployRegisteredEntityTypeDetailOptions Options { get; }

        public string TreeAlias { get; }
        /// <summary>
        /// Assigned only inside this class's factories, so the delegates a caller reads are the
        /// ones fixed when the detail was created.
        /// </summary>
        public Func<string, bool> MatchesRoutePath { get; private set; }
        public Func<string, bool> MatchesNodeId { get; private set; }
        /// <summary>
        /// Null from WithName and from the two shortest WithTree overloads, so callers must check
        /// before invoking it.
        /// </summary>
        public TryParseEntityIdFromNodeIdDelegate TryParseEntityIdFromNodeId { get; private set; }
        /// <summary>
        /// Set only by the two longest WithTree overloads; every other factory leaves it null.
        /// </summary>
        public RemoteTreeDetail RemoteTree { get; private set; }
        /// <summary>
        /// Supplied only by the last WithTree overload; every other factory leaves it null.
        /// </summary>
        public Func<IEnumerable<object>> EntitiesGetter { get; private set; }

        /// <summary>
        /// Leaves all tree delegates null. Calling MatchesRoutePath on such a detail throws a
        /// NullReferenceException.
        /// </summary>
        internal static DeployRegisteredEntityTypeDetail WithName(string entityType, string name, DeployRegisteredEntityTypeDetailOptions options, bool isUmbracoEntity)
        {
            return new DeployRegisteredEntityTypeDetail(entityType, name, options, isUmbracoEntity);
        }

        /// <summary>
        /// Route paths and node ids always match, so this detail claims every node of its tree.
        /// </summary>
        public static DeployRegisteredEntityTypeDetail WithTree(string entityType, string name, DeployRegisteredEntityTypeDetailOptions options, bool isUmbracoEntity, string treeAlias)
        {
            return new DeployRegisteredEntityTypeDetail(entityType, name, options, isUmbracoEntity, treeAlias)
            {
                MatchesRoutePath = (x => true),
                MatchesNodeId = (x => true),
                TryParseEntityIdFromNodeId = null
            };
        }

        /// <summary>
        /// Only route matching is caller-defined here; MatchesNodeId still accepts any node id, so
        /// a route test that rejects a path doesn't stop node ids from matching.
        /// </summary>
        public static DeployRegisteredEntityTypeDetail WithTree(string entityType, string name, DeployRegisteredEntityTypeDetailOptions options, bool isUmbracoEntity, string treeAlias, Func<string, bool> matchesRoutePath)
        {
            return new DeployRegisteredEntityTypeDetail(entityType, name, options, isUmbracoEntity, treeAlias)
            {
                MatchesRoutePath = matchesRoutePath,
                MatchesNodeId = (x => true),
                TryParseEntityIdFromNodeId = null,
                RemoteTree = null
            };
        }

        /// <summary>
        /// The delegates are stored as given. Passing null leaves MatchesRoutePath null, which
        /// makes the tree-menu lookup throw when it reaches this entry.
        /// </summary>
        public static DeployRegisteredEntityTypeDetail WithTree(string entityType, string name, DeployRegisteredEntityTypeDetailOptions options, bool isUmbracoEntity,
            string treeAlias, Func<string, bool> matchesRoutePath, Func<string, bool> matchesNodeId, TryParseEntityIdFromNodeIdDelegate tryParseEntityIdFromNodeId)
        {
            return new DeployRegisteredEntityTypeDetail(entityType, name, options, isUmbracoEntity, treeAlias)
            {
                MatchesRoutePath = matchesRoutePath,
                MatchesNodeId = matchesNodeId,
                TryParseEntityIdFromNodeId = tryParseEntityIdFromNodeId,
                RemoteTree = null
            };
        }

        /// <summary>
        /// Takes the same delegates as the previous overload plus a remote tree detail, while
        /// EntitiesGetter stays null.
        /// </summary>
        public static DeployRegisteredEntityTypeDetail WithTree(string entityType, string name, DeployRegisteredEntityTypeDetailOptions options, bool isUmbracoEntity,
            string treeAlias, Func<string, bool> matchesRoutePath, Func<string, bool> matchesNodeId, TryParseEntityIdFromNodeIdDelegate tryParseEntityIdFromNodeId,
            RemoteTreeDetail remoteTree)
        {
            return new DeployRegisteredEntityTypeDetail(entityType, name, options, isUmbracoEntity, treeAlias)
            {
                MatchesRoutePath = matchesRoutePath,
                MatchesNodeId = matchesNodeId,
                TryParseEntityIdFromNodeId = tryParseEntityIdFromNodeId,
                RemoteTree = remoteTree
            };
        }

        /// <summary>
        /// The only factory that sets every property. A null passed for any delegate is stored as
        /// null without a check.
        /// </summary>
        public static DeployRegisteredEntityTypeDetail WithTree(string entityType, string name, DeployRegisteredEntityTypeDetailOptions options, bool isUmbracoEntity,
            string treeAlias, Func<string, bool> matchesRoutePath, Func<string, bool> matchesNodeId, TryParseEntityIdFromNodeIdDelegate tryParseEntityIdFromNodeId,
            RemoteTreeDetail remoteTree, Func<IEnumerable<object>> entitiesGetter)
        {
            return new DeployRegisteredEntityTypeDetail(entityType, name, options, isUmbracoEntity, treeAlias)
            {
                MatchesRoutePath = matchesRoutePath,
                MatchesNodeId = matchesNodeId,
                TryParseEntityIdFromNodeId = tryParseEntityIdFromNodeId,
                RemoteTree = remoteTree,
                EntitiesGetter = entitiesGetter,
            };
        }

        /// <summary>
        /// Bundles a node getter with a node name and a tree alias of its own, which is separate
        /// from the outer detail's TreeAlias.
        /// </summary>
        public class RemoteTreeDetail
        {
            /// <summary>
            /// Takes a string and returns RemoteTreeNode items. It is stored exactly as passed, so
            /// a null getter is accepted here and only fails when someone invokes it.
            /// </summary>
            public Func<string, IEnumerable<RemoteTreeNode>> TreeNodeGetter { get; }

            public RemoteTreeDetail(Func<string, IEnumerable<RemoteTreeNode>> treeNodeGetter, string nodeName, string treeAlias)
            {
                TreeNodeGetter = treeNodeGetter;
                NodeName = nodeName;
                TreeAlias = treeAlias;
            }

            public string NodeName { get; }
            public string TreeAlias { get; }
        }
    }
}
