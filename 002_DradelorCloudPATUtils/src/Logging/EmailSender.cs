using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;

namespace Dradelor.CloudPAT.Logging.Notification
{
    /// <summary>
    /// Sends one mail over SMTP as the application's system.net/mailSettings configure it (or
    /// drops it in the pickup folder configured there); the sender is the address configured there.
    /// </summary>
    public class EmailSender
    {
        private readonly string[] to;
        private readonly string subject;
        private readonly string body;

        public EmailSender(string to, string subject, string body)
            : this(new[] { to }, subject, body)
        {
        }

        public EmailSender(string[] to, string subject, string body)
        {
            this.to = to;
            this.subject = subject;
            this.body = body;
        }

        public bool IsBodyHTML { get; set; }

        /// <summary>
        /// Sends nothing when there is no recipient. A failure is traced, and thrown as well when
        /// throwOnError is set.
        /// </summary>
        public void SendMessage(bool throwOnError)
        {
            var recipients = (to ?? new string[0]).Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();
            if (recipients.Length == 0)
            {
                return;
            }
            try
            {
                var smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                using (var message = new MailMessage { From = new MailAddress(smtp.From), Subject = subject, Body = body, IsBodyHtml = IsBodyHTML })
                using (var client = new SmtpClient())
                {
                    // Mono's SmtpClient does not read the delivery method; a configured pickup
                    // folder is used, a relative one from the program's folder.
                    if (smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                    {
                        client.DeliveryMethod = smtp.DeliveryMethod;
                        client.PickupDirectoryLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, smtp.SpecifiedPickupDirectory.PickupDirectoryLocation);
                    }
                    foreach (var recipient in recipients)
                    {
                        message.To.Add(recipient);
                    }
                    client.Send(message);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("EmailSender: " + ex.Message);
                if (throwOnError)
                {
                    throw;
                }
            }
        }
    }
}
