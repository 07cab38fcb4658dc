namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Represents the way a relation type is handled when deploying.
    /// </summary>
    public enum RelationMode
    {
        /// <summary>
        /// Relations of this type are not deployed.
        /// </summary>
        Exclude = 0,
        /// <summary>
        /// Weak and Strong are ordered by number, so a comparison between modes depends on these
        /// values staying as they are.
        /// </summary>
        Weak = 1,
        Strong = 2
    }
}
