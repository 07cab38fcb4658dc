namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// A restore request scoped to the tree named by TreeAlias.
    /// </summary>
    public class TreeRestoreModel : RestoreModel
    {
        public string TreeAlias { get; set; }
    }
}
