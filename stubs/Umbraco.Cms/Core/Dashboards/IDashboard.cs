// Stand-in for the host CMS: the dashboards of the back-office sections.
namespace Umbraco.Core.Dashboards
{
    /// <summary>
    /// A dashboard: a view shown in some sections, to the users its access rules let in.
    /// </summary>
    public interface IDashboard
    {
        string Alias { get; }

        string[] Sections { get; }

        string View { get; }

        IAccessRule[] AccessRules { get; }
    }

    /// <summary>
    /// A rule that grants or denies access to a dashboard.
    /// </summary>
    public interface IAccessRule
    {
    }
}
