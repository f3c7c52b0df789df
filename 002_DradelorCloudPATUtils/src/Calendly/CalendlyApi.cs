/*
 * Wraps the Calendly REST calls used here. The constructor reads URL, paging and time-window
 * settings from app settings. It then loads client credentials and the stored refresh token from
 * the SystemValue table, exchanges that token through OAuth2Helper and writes the new one back, so
 * each construction touches both the database and the token endpoint. The public getters build a
 * request object and hand it to GetPaginatedRequest, which walks every page with the helper's
 * access token and reports failures through LastError.
 */
using Dradelor.CloudPAT.Utils.Calendly.Models;
using Dradelor.CloudPAT.Utils.Calendly.Requests;
using Dradelor.CloudPAT.Utils.Helpers;
using Dradelor.CloudPAT.Utils.Utils;
using System.Collections.Generic;
using System.Configuration;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Calendly
{
    public class CalendlyApi
    {
        /// <summary>
        /// Holds the error of the most recent failed paged request; a later success does not clear
        /// it.
        /// </summary>
        public Error LastError { get; private set; }

        private string connectionString;
        private string authorizationCode;
        private string clientId;
        private string clientSecret;
        private string calendlyBaseUrl;
        private string refreshToken;
        private OAuth2Helper oAuth2Helper;
        private int maxHoursForward;
        private int pageSize;

        public CalendlyApi(string connectionString)
        {
            this.connectionString = connectionString;

            // Read config
            calendlyBaseUrl = ConfigurationManager.AppSettings["calendlyBaseUrl"];
            // TryParse leaves 0 when the setting is missing or not an integer, and that 0 then
            // flows into the request window or page size.
            int.TryParse(ConfigurationManager.AppSettings["calendlyMaxHoursForward"], out maxHoursForward);
            int.TryParse(ConfigurationManager.AppSettings["calendlyRequestPageSize"], out pageSize);
            string accessTokenUrl = ConfigurationManager.AppSettings["calendlyAccessTokenUrl"];

            // Must run before the helper is built, since the helper takes the clientId and
            // clientSecret read here.
            GetKeys();

            oAuth2Helper = new OAuth2Helper(accessTokenUrl, clientId, clientSecret);

            // The token returned by the exchange replaces the stored CalendlyRefreshToken row.
            UpdateRefreshKey(oAuth2Helper.GetNewRefreshToken(refreshToken));
        }

        /// <summary>
        /// Gets the events starting from now up to 'calendlyMaxHoursForward' hours ahead, requesting all pages
        /// </summary>
        public bool GetUserEvents(out List<UserEvent> userEvents)
        {
            return GetPaginatedRequest<UserEventsRequest, UserEvent>(new UserEventsRequest(calendlyBaseUrl, pageSize, maxHoursForward), out userEvents);
        }

        public bool GetEventInvitees(string eventUuid, out List<EventInvitee> eventInvitees)
        {
            return GetPaginatedRequest<EventInviteesRequest, EventInvitee>(new EventInviteesRequest(calendlyBaseUrl, pageSize, eventUuid), out eventInvitees);
        }

        private void GetKeys()
        {
            // Only these four names are loaded; a name with no row leaves its field null.
            string sql = @"SELECT [ItemName], [ItemValue] FROM [SystemValue] 
                           WHERE [ItemName] IN ('CalendlyAuthCode', 
                                                'CalendlyClientId', 
                                                'CalendlyClientSecret', 
                                                'CalendlyRefreshToken')";

            using (var dr = CommonDb.ExecuteReader(connectionString, sql))
                while (dr.Read())
                {
                    string name = NullSafeGetter.GetValueOrDefault<string>(dr, "ItemName");
                    string val = NullSafeGetter.GetValueOrDefault<string>(dr, "ItemValue");

                    if (name == "CalendlyAuthCode")
                        authorizationCode = val;
                    else if (name == "CalendlyClientId")
                        clientId = val;
                    else if (name == "CalendlyClientSecret")
                        clientSecret = val;
                    else if (name == "CalendlyRefreshToken")
                        refreshToken = val;
                }
        }

        private void UpdateRefreshKey(string refreshToken)
        {
            // The new token is passed through CommonDb.PrepSQL and joined into the statement text,
            // and the UPDATE touches only the CalendlyRefreshToken row.
            var sql = "UPDATE [SystemValue] SET [ItemValue] = " + CommonDb.PrepSQL(refreshToken) + " WHERE [ItemName] = 'CalendlyRefreshToken'";
            CommonDb.ExecuteNonQuery(connectionString, sql);
        }

        /// <summary>
        /// Requests pages 1, 2, 3 and so on until a response reports no more pages; with
        /// total_pages 3 that is three calls. pageNumber++ is a post-increment, so the first call
        /// sends page 1. On an error response it stores the error in LastError and returns false,
        /// leaving in collection whatever earlier pages added.
        /// </summary>
        private bool GetPaginatedRequest<RequestType, CollectionType>(RequestType request, out List<CollectionType> collection)
            where RequestType : IPaginatedRequest
        {
            collection = new List<CollectionType>();

            PaginatedResponse<CollectionType> response;
            int pageNumber = 1;
            do
            {
                response = RestApiHelper.GetRequest<PaginatedResponse<CollectionType>>(request.GetEndpoint() + "?" + request.GetRequestData(pageNumber++),
                                                                                       oAuth2Helper.LastResponse.access_token);

                if (response.IsValid())
                    collection.AddRange(response.collection);
                else
                {
                    LastError = response.error;
                    return false;
                }
            }
            while (response.HasMorePages());

            return true;
        }
    }
}
