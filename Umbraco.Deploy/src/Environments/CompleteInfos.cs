/*
 * Holds the figures for a finished unit of work: its identifier, work item type and environment
 * strings, two counts, a duration and optional metadata. Every property has a public setter, so
 * values given to the constructor can be replaced later.
 */
using System;

namespace Umbraco.Deploy.Environments
{
    public class CompleteInfos
    {
        public CompleteInfos(Guid workId, string workItemType, string workItemEnvironment, int workCount, int processCount, double duration, string metadata = null)
        {
            WorkId = workId;
            WorkItemType = workItemType;
            WorkItemEnvironment = workItemEnvironment;
            WorkCount = workCount;
            ProcessCount = processCount;
            Duration = duration;
            // Metadata is null when the caller omits it.
            Metadata = metadata;
        }

        public Guid WorkId { get; set; }
        public string WorkItemType { get; set; }
        public string WorkItemEnvironment { get; set; }
        public int WorkCount { get; set; }
        public int ProcessCount { get; set; }
        public double Duration { get; set; }
        public string Metadata { get; set; }
    }
}
