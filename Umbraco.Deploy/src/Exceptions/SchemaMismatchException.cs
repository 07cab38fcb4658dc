/*
 * Base exception for schema mismatches that keeps per-entity mismatch details and content names.
 * When custom properties are gathered, it adds both to the error dictionary; derived types supply
 * the message and lists.
 */
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Exceptions
{
    public abstract class SchemaMismatchException : DeployException
    {
        protected SchemaMismatchException(string message, IList<MismatchDetails> invalidEntityTypes, IList<string> contentNames) : base(message)
        {
            // ToList copies the details into a new list, and throws if the list is null.
            Mismatches = invalidEntityTypes.ToList();
            ContentNames = contentNames;
        }

        internal IList<MismatchDetails> Mismatches { get; set; }
        internal IList<string> ContentNames { get; set; }

        public override void AddCustomProperties(Dictionary<string, object> error)
        {
            base.AddCustomProperties(error);
            // These run after the base call, so they overwrite any same-named keys it added.
            error["Mismatches"] = Mismatches;
            error["ContentNames"] = ContentNames;
        }

        public class MismatchDetails
        {
            public Umbraco.Core.Udi Udi { get; set; }
            public string Name { get; set; }
            public string Alias { get; set; }
            public IList<Difference> Differences { get; set; }
        }
    }
}
