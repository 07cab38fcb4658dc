/*
 * Deploy exception for unauthorized clients, carrying only a message.
 */
namespace Umbraco.Deploy.Exceptions
{
    public class UnauthorizedClientException : DeployException
    {
        public UnauthorizedClientException(string message) : base(message)
        {
        }
    }
}
