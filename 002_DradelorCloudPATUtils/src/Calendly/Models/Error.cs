/*
 * Error body of a failed Calendly response; CalendlyApi exposes it as LastError and callers read
 * payload.message.
 */
namespace Dradelor.CloudPAT.Utils.Calendly.Models
{
    public class Error
    {
        public string type { get; set; }
        public Payload payload { get; set; }
    }
}
