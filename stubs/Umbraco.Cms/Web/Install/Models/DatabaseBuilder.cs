// Stand-in for the host CMS: the host's database installer.
namespace Umbraco.Web.Install.Models
{
    /// <summary>
    /// The host's database installer, given to the install steps. In the stand-in host the
    /// database schema is created by the services' migrations, so the builder adds nothing of its own.
    /// </summary>
    public class DatabaseBuilder
    {
    }
}
