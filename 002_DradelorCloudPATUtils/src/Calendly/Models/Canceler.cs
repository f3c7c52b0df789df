/*
 * Describes who canceled an event, by name and type, as carried inside a Cancellation.
 */
namespace Dradelor.CloudPAT.Utils.Calendly.Models
{
    public class Canceler
    {
        public string name { get; set; }
        public string type { get; set; }
    }
}
