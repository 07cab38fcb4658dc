// Stand-in for the cloud deployment site extension's message contracts: the command that sends an e-mail
// on the site's behalf.
namespace Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Email
{
    /// <summary>
    /// Sends an e-mail through the platform.
    /// </summary>
    public class SendEmailCommand
    {
        public SendEmailCommand(string body, string fromDisplayName, MailAddress from, string subject, MailAddress[] to)
        {
            Body = body;
            FromDisplayName = fromDisplayName;
            From = from;
            Subject = subject;
            To = to;
        }

        public string Body { get; }
        public string FromDisplayName { get; }
        public MailAddress From { get; }
        public string Subject { get; }
        public MailAddress[] To { get; }
    }

    public class MailAddress
    {
        public MailAddress(string displayName, string address)
        {
            DisplayName = displayName;
            Address = address;
        }

        public string DisplayName { get; }
        public string Address { get; }
    }
}
