/*
 * Lets an exception add its own entries to an error dictionary keyed by string.
 */
using System.Collections.Generic;

namespace Umbraco.Deploy.Exceptions
{
    public interface IExceptionHasCustomProperties
    {
        void AddCustomProperties(Dictionary<string, object> error);
    }
}
