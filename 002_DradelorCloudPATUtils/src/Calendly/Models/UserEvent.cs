using System;

namespace Dradelor.CloudPAT.Utils.Calendly.Models
{
    /// <summary>
    /// A scheduled event. Its uuid is stored as the appointment ExternalId, and a status of
    /// "canceled" triggers cancellation.
    /// </summary>
    public class UserEvent
    {
        /// <summary>
        ///     The date and time the event was created.
        /// </summary>
        public DateTime created_at { get; set; }

        /// <summary>
        ///     The date and time the event ends.
        /// </summary>
        public DateTime end_time { get; set; }

        /// <summary>
        ///     IF the event is associated with an event type.
        /// </summary>
        public EventType event_type { get; set; }

        /// <summary>
        ///     The event's location.
        /// </summary>
        public Location location { get; set; }

        /// <summary>
        ///     The date and time the event starts.
        /// </summary>
        public DateTime start_time { get; set; }

        /// <summary>
        ///     The event's status.
        /// </summary>
        public string status { get; set; }

        /// <summary>
        ///     The event's unique identifier.
        /// </summary>
        public string uuid { get; set; }

        /// <summary>
        /// Invitee counts per event. The sync does not read them and fetches invitees separately.
        /// </summary>
        public InviteesCounter invitees_counter { get; set; }
    }

    public class EventType
    {
        public string color { get; set; }
        public string kind { get; set; }
        public string name { get; set; }
        public Owner owner { get; set; }
        public string type { get; set; }
        public string uuid { get; set; }
    }

    public class InviteesCounter
    {
        public int total { get; set; }
        public int active { get; set; }
        public int limit { get; set; }
    }

    public class Location
    {
        public string type { get; set; }
        /// <summary>
        /// Declared dynamic because the shape of the value depends on the location type.
        /// </summary>
        public dynamic value { get; set; }
    }

    public class Owner
    {
        public string name { get; set; }
        public string type { get; set; }
    }
}
