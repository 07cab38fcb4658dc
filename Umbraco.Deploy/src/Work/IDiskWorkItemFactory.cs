/*
 * Creates disk-related work items: a disk read with an id, environment and triggering event, a
 * disk dump using a disk entity service, and parameterless items that clear signatures or repair
 * dictionary ids.
 */
using System;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Support;
using Umbraco.Deploy.Work.WorkItems;

namespace Umbraco.Deploy.Work
{
    public interface IDiskWorkItemFactory
    {
        DiskReadWorkItem CreateDiskRead(Guid id, CurrentEnvironment environment, string eventTrigger);
        DiskDumpWorkItem CreateDiskDump(CurrentEnvironment environment, IDiskEntityService diskEntityService);
        ClearSignaturesWorkItem CreateClearSignatures();
        RepairDictionaryIdsWorkItem CreateRepairDictionaryIds();
    }
}
