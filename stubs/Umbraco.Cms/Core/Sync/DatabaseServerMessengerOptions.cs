// Stand-in for the host CMS: the options of the server messenger that goes through the database.
namespace Umbraco.Core.Sync
{
    /// <summary>
    /// The options of a server messenger that passes cache instructions to the other servers through the database.
    /// </summary>
    public class DatabaseServerMessengerOptions
    {
    }
}
