// Stand-in for the host CMS: rebuilds the host's search indexes.
namespace Umbraco.Examine
{
    /// <summary>
    /// Rebuilds the search indexes that the host holds. The stand-in host holds none, so there is nothing to rebuild.
    /// </summary>
    public class IndexRebuilder
    {
        /// <summary>
        /// Rebuilds the indexes (with <paramref name="onlyEmptyIndexes"/>, only those never built).
        /// </summary>
        public void RebuildIndexes(bool onlyEmptyIndexes)
        {
        }
    }
}
