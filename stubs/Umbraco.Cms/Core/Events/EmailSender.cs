// Stand-in for the host CMS: the sending of emails, which add-ons may take over through an event.
using System;
using System.Net.Mail;

namespace Umbraco.Core.Events
{
    /// <summary>
    /// The arguments of the event raised to send an email.
    /// </summary>
    public class SendEmailEventArgs : EventArgs
    {
        public SendEmailEventArgs(MailMessage message)
        {
            Message = message ?? throw new ArgumentNullException(nameof(message));
        }

        public MailMessage Message { get; }
    }

    /// <summary>
    /// Sends the emails of the host by raising <see cref="SendEmail"/> for its handlers to send them.
    /// </summary>
    public static class EmailSender
    {
        /// <summary>
        /// Raised for each email to send.
        /// </summary>
        public static event EventHandler<SendEmailEventArgs> SendEmail;

    }
}
