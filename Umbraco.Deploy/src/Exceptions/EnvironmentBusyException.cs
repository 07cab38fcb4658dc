namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when an environment is busy with another operation, naming the user who runs it.
    /// </summary>
    public class EnvironmentBusyException : DeployException
    {
        public EnvironmentBusyException(string message)
            : base(message)
        { }

        public EnvironmentBusyException(string message, string userName, string userEmail)
            : base(message)
        {
            UserName = userName;
            UserEmail = userEmail;
        }

        /// <summary>
        /// Gets the name of the user whose operation keeps the environment busy, if known.
        /// </summary>
        public string UserName { get; }

        /// <summary>
        /// Gets the email of the user whose operation keeps the environment busy, if known.
        /// </summary>
        public string UserEmail { get; }

        public override void AddCustomProperties(System.Collections.Generic.Dictionary<string, object> error)
        {
            base.AddCustomProperties(error);
            error["UserName"] = UserName;
            error["UserEmail"] = UserEmail;
        }
    }
}
