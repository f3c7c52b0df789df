/*
 * One answered question for an invitee; CalendlyProcess matches on question and reads answer.
 */
namespace Dradelor.CloudPAT.Utils.Calendly.Models
{
    public class QuestionAndAnswer
    {
        public string answer { get; set; }
        public int position { get; set; }
        public string question { get; set; }
    }
}
