/*
 * Records who started a piece of work, by name and email, and the environments it runs from and
 * to; the values are set in the constructor and only subclasses can change them.
 */
using Umbraco.Deploy.Environments;

namespace Umbraco.Deploy.Work
{
    public class WorkAuditContext
    {
        public string Name { get; protected set; }

        public string Email { get; protected set; }

        public IEnvironmentInfo SourceEnvironment { get; protected set; }

        public IEnvironmentInfo TargetEnvironment { get; protected set; }

        public WorkAuditContext(string name, string email, IEnvironmentInfo sourceEnvironment, IEnvironmentInfo targetEnvironment)
        {
            Name = name;
            Email = email;
            SourceEnvironment = sourceEnvironment;
            TargetEnvironment = targetEnvironment;
        }
    }
}
