using System;
using System.Collections.Generic;

namespace Dradelor.CloudPAT.Utils.Calendly.Models
{
    /// <summary>
    /// Represents a person that has scheduled an event.
    /// </summary>
    public class EventInvitee
    {
        /// <summary>
        ///     The email address of the invitee.
        /// </summary>
        public string email { get; set; }

        /// <summary>
        ///     The full name of the of the invitee.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        ///     The status of the event the invitee is booked for.
        ///     Valid values: "active", "canceled"
        /// </summary>
        public string status { get; set; }

        /// <summary>
        ///     The answers submitted to the questions on the scheduling page.
        /// </summary>
        public List<QuestionAndAnswer> questions_and_answers { get; set; }

        /// <summary>
        ///     The invitee's time zone at the time of scheduling.
        /// </summary>
        public string timezone { get; set; }

        /// <summary>
        ///     The identifier for the event this invitee is associated with.
        /// </summary>
        public string uuid { get; set; }
        /// <summary>
        /// Filled when the invitee cancelled or rescheduled. Nothing in this sync reads these
        /// fields.
        /// </summary>
        public Cancellation cancellation { get; set; }
        public NewSchedule new_schedule { get; set; }
        public OldSchedule old_schedule { get; set; }
    }

    public class NewSchedule
    {
        public DateTime start_time { get; set; }
        public DateTime end_time { get; set; }
    }

    public class OldSchedule
    {
        public Cancellation cancellation { get; set; }
    }
}
