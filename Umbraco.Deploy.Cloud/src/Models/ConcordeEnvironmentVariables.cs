namespace Umbraco.Deploy.Cloud.Models
{
    /// <summary>
    /// Immutable pair of flags, set in the constructor, saying whether SQL Azure is used and
    /// whether the code runs remotely.
    /// </summary>
    internal class ConcordeEnvironmentVariables
    {
        public ConcordeEnvironmentVariables(bool isUsingSqlAzure, bool isRunningRemote)
        {
            this.IsUsingSqlAzure = isUsingSqlAzure;
            this.IsRunningRemote = isRunningRemote;
        }

        public bool IsUsingSqlAzure { get; }

        public bool IsRunningRemote { get; }
    }
}
