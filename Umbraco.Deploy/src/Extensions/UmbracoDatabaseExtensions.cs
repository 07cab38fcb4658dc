using NPoco;
using Umbraco.Core.Persistence;
using Umbraco.Deploy.Persistence;

namespace Umbraco.Deploy.Extensions
{
    internal static class UmbracoDatabaseExtensions
    {
        /// <summary>
        /// Deletes every stored deploy signature together with the dependencies recorded for them.
        /// </summary>
        public static void ClearDeploySignatures(this IUmbracoDatabase database)
        {
            // Dependencies first, as they belong to the signatures.
            database.Delete<DependencyDto>(database.SqlContext.Sql());
            database.Delete<SignatureDto>(database.SqlContext.Sql());
        }

        /// <summary>
        /// Sets the timeout, in seconds, of the commands that this database runs from now on.
        /// </summary>
        public static void SetCommandTimeout(this IUmbracoDatabase database, int seconds)
        {
            if (database is Database npocoDatabase)
                npocoDatabase.CommandTimeout = seconds;
        }
    }
}
