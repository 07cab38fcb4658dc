// Stand-in for the host CMS: base of the tree controllers declared with TreeAttribute.
namespace Umbraco.Web.Trees
{
    /// <summary>
    /// Base of the tree controllers declared with a <see cref="TreeAttribute"/>.
    /// </summary>
    public abstract class TreeController : TreeControllerBase
    {
    }
}
