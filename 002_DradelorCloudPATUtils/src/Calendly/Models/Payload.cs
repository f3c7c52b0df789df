/*
 * Detail of an Error; its message is the text put into the admin emails.
 */
using System.Collections.Generic;

namespace Dradelor.CloudPAT.Utils.Calendly.Models
{
    public class Payload
    {
        public string code { get; set; }
        public string message { get; set; }
        public List<string> order { get; set; }
        public List<string> status { get; set; }
    }
}
