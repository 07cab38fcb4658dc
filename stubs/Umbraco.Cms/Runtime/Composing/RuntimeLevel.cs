// Stand-in for the host CMS: the level that the runtime reached at start.
namespace Umbraco.Core
{
    /// <summary>
    /// The runtime level: composers declare the levels they run at with <see cref="Composing.RuntimeLevelAttribute"/>.
    /// </summary>
    public enum RuntimeLevel
    {
        Unknown = 0,
        Boot = 1,
        Install = 2,
        Upgrade = 3,
        Run = 4
    }
}
