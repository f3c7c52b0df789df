// Stand-in for the product's web framework (WAF), a host program to be had nowhere: access to the
// current web request (HttpContext.Current, or the request a host outside ASP.NET hands it) and its
// mail sending, done with
// System.Net.Mail as the application's system.net/mailSettings configure it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using System.Web;

namespace WAFdbComponents
{
    public static class CommonWeb
    {
        /// <summary>
        /// The query-string or form value of the current request; "" when absent or when there is
        /// no request.
        /// </summary>
        public static string RequestItemAll(string name)
        {
            var request = CurrentRequest.GetCurrentRequest();
            if (request == null)
            {
                return string.Empty;
            }
            return request.QueryString[name] ?? request.Form[name] ?? string.Empty;
        }

        /// <summary>
        /// The physical path of a path relative to the application's folder.
        /// </summary>
        public static string MapServerPath(string path)
        {
            var request = CurrentRequest.GetCurrentRequest();
            var root = request != null && !string.IsNullOrEmpty(request.PhysicalApplicationPath)
                ? request.PhysicalApplicationPath : AppDomain.CurrentDomain.BaseDirectory;
            var relative = (path ?? string.Empty).TrimStart('~', '/', '\\').Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(root, relative);
        }

        /// <summary>
        /// Sends one mail; an empty from uses the WAFEMAILPAGE_FROMHOST setting. Addresses may be
        /// separated by ; or ,.
        /// </summary>
        public static void SendEmailWithWAFDefaults(string from, string to, string cc, string bcc, string subject, string body,
            bool isBodyHtml, IEnumerable<string> attachmentPaths, string fromDisplayName, string replyTo)
        {
            if (string.IsNullOrEmpty(from))
            {
                from = ConfigValues.ApplicationSettings.GetSetting("WAFEMAILPAGE_FROMHOST");
            }
            using (var message = new MailMessage())
            {
                message.From = new MailAddress(from, fromDisplayName);
                AddAddresses(message.To, to);
                AddAddresses(message.CC, cc);
                AddAddresses(message.Bcc, bcc);
                AddAddresses(message.ReplyToList, replyTo);
                message.Subject = subject;
                message.Body = body;
                message.IsBodyHtml = isBodyHtml;
                if (attachmentPaths != null)
                {
                    foreach (var path in attachmentPaths)
                    {
                        message.Attachments.Add(new Attachment(path));
                    }
                }
                using (var client = new SmtpClient())
                {
                    UsePickupDirectory(client);
                    client.Send(message);
                }
            }
        }

        /// <summary>
        /// Mono's SmtpClient does not read the delivery method from mailSettings; a pickup folder
        /// configured there is used, a relative one from the program's folder.
        /// </summary>
        private static void UsePickupDirectory(SmtpClient client)
        {
            var smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            if (smtp != null && smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
            {
                client.DeliveryMethod = smtp.DeliveryMethod;
                client.PickupDirectoryLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, smtp.SpecifiedPickupDirectory.PickupDirectoryLocation);
            }
        }

        private static void AddAddresses(MailAddressCollection addresses, string list)
        {
            foreach (var address in (list ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrWhiteSpace(address))
                {
                    addresses.Add(address.Trim());
                }
            }
        }
    }

    public static class CurrentRequest
    {
        /// <summary>
        /// The request being served by a host that runs outside ASP.NET, where HttpContext.Current
        /// is not set.
        /// </summary>
        public static HttpRequest Request { get; set; }

        public static HttpRequest GetCurrentRequest()
        {
            return HttpContext.Current == null ? Request : HttpContext.Current.Request;
        }
    }

    public static class WafHttpRequest
    {
        public static HttpRequest GetCurrentHttpRequest()
        {
            return CurrentRequest.GetCurrentRequest();
        }
    }
}
