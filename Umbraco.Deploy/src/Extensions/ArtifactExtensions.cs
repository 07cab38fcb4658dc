using Serilog;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Extensions
{
    internal static class ArtifactExtensions
    {
        public static int AsNodeId(this IArtifact artifact, IEntityService entityService)
        {
            int nodeId = 0;

            try
            {
                // the "root" content item doesn't have an identity so trying to get it here will fail
                // so this logic makes sure that it only runs for real udi's which includes the guid value

                if (artifact.Udi != null)
                {
                    // Only GUID-based UDIs carry an identifier that the entity service can look
                    // up, so any other UDI type falls through and returns 0.
                    if (artifact.Udi is GuidUdi guidUdi)
                    {
                        // An empty GUID is skipped rather than looked up, which also yields 0.
                        if (guidUdi.Guid != default)
                        {
                            IEntitySlim entity = entityService.Get(guidUdi.Guid);

                            if (entity != null)
                            {
                                // An entity without identity has no usable Id yet, so 0 is kept.
                                if (entity.HasIdentity)
                                    nodeId = entity.Id;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The error is logged and swallowed, so callers get 0 and cannot tell a failure
                // from a missing item.
                Log.Error(ex, "Couldn't get nodeId from artifact");
            }

            return nodeId;
        }
    }
}
