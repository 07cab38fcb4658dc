namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when a udi, an artifact or an entity is of an entity type that the code handling it does not support.
    /// </summary>
    public class InvalidEntityTypeException : DeployException
    {
        public InvalidEntityTypeException(string message)
            : base(message)
        { }
    }
}
