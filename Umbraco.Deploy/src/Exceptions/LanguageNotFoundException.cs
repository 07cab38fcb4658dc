using System.Collections.Generic;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when a language that an artifact needs does not exist.
    /// </summary>
    public class LanguageNotFoundException : EnvironmentException
    {
        public LanguageNotFoundException(string message, string isoCode)
            : base(message)
        {
            IsoCode = isoCode;
        }

        /// <summary>
        /// Gets the iso code of the missing language.
        /// </summary>
        public string IsoCode { get; }

        public override void AddCustomProperties(Dictionary<string, object> error)
        {
            base.AddCustomProperties(error);
            error["IsoCode"] = IsoCode;
        }
    }
}
