namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// Pairs a tree alias with the route path for its menu.
    /// </summary>
    public class TreeMenuModel
    {
        public string TreeAlias { get; set; }
        public string RoutePath { get; set; }
    }
}
