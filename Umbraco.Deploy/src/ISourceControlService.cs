using System.Collections.Generic;

namespace Umbraco.Deploy
{
    /// <summary>
    /// Manages source control for Deploy.
    /// </summary>
    public interface ISourceControlService
    {
        void RemoveFiles(string name, string type, IEnumerable<string> files);
        void AddFiles(string name, string type, IEnumerable<string> files);
    }
}
