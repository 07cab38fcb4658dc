namespace Umbraco.Deploy.Connectors
{
    /// <summary>
    /// Constants for connectors; the same values as <see cref="DeployConstants"/>.
    /// </summary>
    public static class ConnectorConstants
    {
        /// <summary>
        /// The selectors of udi ranges.
        /// </summary>
        public static class Selectors
        {
            public const string This = DeployConstants.Selectors.This;
            public const string ThisAndChildren = DeployConstants.Selectors.ThisAndChildren;
            public const string Children = DeployConstants.Selectors.Children;
            public const string ThisAndDescendants = DeployConstants.Selectors.ThisAndDescendants;
            public const string Descendants = DeployConstants.Selectors.Descendants;
        }
    }
}
