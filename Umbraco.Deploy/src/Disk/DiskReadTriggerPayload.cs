/*
 * Carries a single settable Trigger string as a payload.
 */
namespace Umbraco.Deploy.Disk
{
    
    public class DiskReadTriggerPayload
    {
        public string Trigger { get; set; }
    }
}
