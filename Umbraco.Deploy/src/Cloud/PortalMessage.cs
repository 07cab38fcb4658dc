/*
 * Timestamped message with a sender and an optional exception, turned into JSON for the portal.
 */
using System;
using Newtonsoft.Json;

namespace Umbraco.Deploy.Cloud
{
    public class PortalMessage
    {
        private readonly DateTime _date;

        public PortalMessage()
        {
            // Local time, not UTC, fixed when the object is created.
            _date = DateTime.Now;
        }

        public DateTime Date
        {
            get { return _date; }
        }
        
        public string Message { get; set; }

        public Exception Ex { get; set; }

        public string Sender { get; set; }

        public string ToJson()
        {
            // A whitespace-only message with no exception yields an empty string instead of JSON.
            if (!string.IsNullOrWhiteSpace(Message) || Ex != null)
                return JsonConvert.SerializeObject(this);

            return String.Empty;
        }
    }
}
