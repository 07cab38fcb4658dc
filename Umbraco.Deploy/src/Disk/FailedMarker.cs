/*
 * Records a failure's message, exception and sender, stamped with the local time at construction.
 * It serializes itself to JSON only when there is something to report.
 */
using System;
using Newtonsoft.Json;

namespace Umbraco.Deploy.Disk
{
    public class FailedMarker
    {
        private readonly DateTime _date;

        public FailedMarker()
        {
            _date = DateTime.Now;
        }

        public DateTime Date => _date;

        public string Message { get; set; }

        public Exception Ex { get; set; }

        public string Sender { get; set;  }

        public string ToJson()
        {
            if (!string.IsNullOrWhiteSpace(Message) || Ex != null)
            {
                // only create marker if there's an error msg or an exception to display
                return JsonConvert.SerializeObject(this);
            }
            // A message that is only whitespace, with no exception, also ends up here.
            return string.Empty;
        }
    }
}
