/*
 * Holds a cancellation's reason together with the Canceler that made it.
 */
namespace Dradelor.CloudPAT.Utils.Calendly.Models
{
    public class Cancellation
    {
        public Canceler canceler { get; set; }
        public string reason { get; set; }
    }
}
