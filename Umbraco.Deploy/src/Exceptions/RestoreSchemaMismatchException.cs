using System.Collections.Generic;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when the schema of the source and the target environments differ during a restore.
    /// </summary>
    public class RestoreSchemaMismatchException : SchemaMismatchException
    {
        public RestoreSchemaMismatchException(string message, IList<MismatchDetails> mismatches)
            : base(message, mismatches, new List<string>())
        { }

        public RestoreSchemaMismatchException(string message, IList<MismatchDetails> mismatches, IList<string> contentNames)
            : base(message, mismatches, contentNames)
        { }
    }
}
