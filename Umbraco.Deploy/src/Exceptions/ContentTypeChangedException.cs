namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when an incoming item has another content type than the existing item it would update.
    /// </summary>
    public class ContentTypeChangedException : EnvironmentException
    {
        public ContentTypeChangedException(string message)
            : base(message)
        { }
    }
}
