/*
 * Requests the current user's events starting between now and maxHoursForward hours ahead, in
 * ascending start order, one page at a time.
 */
using System;

namespace Dradelor.CloudPAT.Utils.Calendly.Requests
{
    public class UserEventsRequest : PaginatedRequest
    {
        private readonly string minStartTime;
        private readonly string maxStartTime;

        public UserEventsRequest(string baseUrl, int pageSize, int maxHoursForward) : base(baseUrl, pageSize)
        {
            // The window is fixed once at construction, so every page of one paging loop uses the
            // same bounds; the K specifier writes Z for this UTC time.
            DateTime now = DateTime.UtcNow;
            minStartTime = now.ToString("yyyy-MM-ddTHH:mm:ssK");
            // With maxHoursForward 48 the upper bound is 48 hours after the lower; with 0 both
            // bounds are equal.
            maxStartTime = now.AddHours(maxHoursForward).ToString("yyyy-MM-ddTHH:mm:ssK");
        }

        public override string GetEndpoint()
        {
            return base.GetEndpoint() + "/users/me/events";
        }

        public override string GetRequestData(int pageNumber)
        {
            return "min_start_time=" + minStartTime + "&" +
                   "max_start_time=" + maxStartTime + "&" +
                   "order=asc&" +
                   base.GetRequestData(pageNumber);
        }
    }
}
