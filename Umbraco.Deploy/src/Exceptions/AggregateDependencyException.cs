using System.Collections.Generic;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when items cannot be deployed because some of their dependencies are missing or unusable;
    /// lists every such item with the dependencies it is missing.
    /// </summary>
    public class AggregateDependencyException : DeployException
    {
        public AggregateDependencyException(string message, List<AggregateDependencyExceptionModel> dependencyExceptions)
            : base(message)
        {
            DependencyExceptions = dependencyExceptions ?? new List<AggregateDependencyExceptionModel>();
        }

        /// <summary>
        /// Gets the items with their broken dependencies.
        /// </summary>
        public List<AggregateDependencyExceptionModel> DependencyExceptions { get; }

        public override void AddCustomProperties(Dictionary<string, object> error)
        {
            base.AddCustomProperties(error);
            error["DependencyExceptions"] = DependencyExceptions;
        }

        /// <summary>
        /// An item and the dependencies it is missing.
        /// </summary>
        public class AggregateDependencyExceptionModel
        {
            public DependentModel Dependent { get; set; }

            public List<DependencyModel> DependsOn { get; set; } = new List<DependencyModel>();
        }

        /// <summary>
        /// The item that cannot be deployed.
        /// </summary>
        public class DependentModel
        {
            public string Name { get; set; }

            public int NodeId { get; set; }

            public string Type { get; set; }

            public string Udi { get; set; }
        }

        /// <summary>
        /// A dependency that is missing or unusable, and why.
        /// </summary>
        public class DependencyModel
        {
            public string Name { get; set; }

            public string Reason { get; set; }

            public string Type { get; set; }

            public string Udi { get; set; }
        }
    }
}
