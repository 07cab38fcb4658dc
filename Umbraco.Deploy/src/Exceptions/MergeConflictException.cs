namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when changes cannot be merged into the environment's source control because they conflict.
    /// </summary>
    public class MergeConflictException : DeployException
    {
        public MergeConflictException(string message)
            : base(message)
        { }
    }
}
