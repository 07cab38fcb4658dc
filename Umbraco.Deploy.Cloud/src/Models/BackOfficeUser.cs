/*
 * Mutable data holder for a back-office user: name, email, user type and two password-hash
 * strings.
 */
namespace Umbraco.Deploy.Cloud.Models
{
    internal class BackOfficeUser
    {
        public string Name { get; set; }

        public string Email { get; set; }

        public string UserType { get; set; }

        public string HashedPasword { get; set; }

        public string ModernHashedPasword { get; set; }
    }
}
