// Stand-in for the host CMS: a back-office action (a menu entry and a permission letter).
namespace Umbraco.Web.Actions
{
    /// <summary>
    /// A back-office action; when <see cref="CanBePermissionAssigned"/>, its <see cref="Letter"/>
    /// is the permission stored for user groups.
    /// </summary>
    public interface IAction
    {
        char Letter { get; }
        string Alias { get; }
        string Category { get; }
        string Icon { get; }
        bool ShowInNotifier { get; }
        bool CanBePermissionAssigned { get; }
    }
}
