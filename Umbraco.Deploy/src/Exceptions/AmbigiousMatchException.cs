namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when more than one connector matches where only one may.
    /// </summary>
    public class AmbigiousMatchException : DeployException
    {
        public AmbigiousMatchException(string message)
            : base(message)
        { }
    }
}
