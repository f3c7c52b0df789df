/*
 * Pages through the invitees of one event, identified by its uuid.
 */
namespace Dradelor.CloudPAT.Utils.Calendly.Requests
{
    internal class EventInviteesRequest : PaginatedRequest
    {
        private readonly string eventUuid;

        public EventInviteesRequest(string baseUrl, int pageSize, string eventUuid) : base(baseUrl, pageSize)
        {
            this.eventUuid = eventUuid;
        }

        public override string GetEndpoint()
        {
            // For event uuid abc this yields {baseUrl}/events/abc/invitees.
            return base.GetEndpoint() + $"/events/{eventUuid}/invitees";
        }

        public override string GetRequestData(int pageNumber)
        {
            // Adds no filters of its own, only the base page_size and page_number pair.
            return base.GetRequestData(pageNumber);
        }
    }
}
