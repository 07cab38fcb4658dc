/*
 * Asynchronously gets the feedback message level for a user name on a given host URL; Undefined is
 * the enum's zero value.
 */
using System.Threading.Tasks;

namespace Umbraco.Deploy.Security
{
    public enum FeedbackMessageLevel
    {
        Undefined,
        Developer,
        Editor,
        Success,
        Information
    }

    public interface IRetrieveUserPermissions
    {
        Task<FeedbackMessageLevel> GetFeedbackMessageLevel(string username, string currentHostUrl);
    }
}
