/*
 * Checks a username and password against back-office credentials and returns whether they
 * validate.
 */
namespace Umbraco.Deploy.Facade
{
    public interface IUmbracoContextFacade
    {
        bool ValidateBackOfficeCredentials(string username, string password);
    }
}
