/*
 * Checks CpwsNotification.SendNotifications against fake channel endpoints on the fixture. Each
 * scripted row from the patient-subscription query is a change to push to that subscription's
 * channel URL, optionally with a header. On success the subscription's LastNotified becomes the
 * change's LastModifiedDate and its failure count is cleared. On failure the count rises and a
 * next attempt is set; at the third failure the subscription is put in error and one mail goes
 * out.
 */
using System.Linq;
using Dradelor.CloudPAT.Utils.CPWS;
using Xunit;

namespace Server.Tests
{
    [Collection("integrations")]
    public class IntegrationsCpwsTests
    {
        /// <summary>
        /// Only the header is given here; each test supplies rows in this column order.
        /// </summary>
        private const string Columns = @"
> FROM Patient p\s+JOIN Subscription s
| Patient:int | Subscription:int | ChannelUrl | ChannelHeader | LastModifiedDate:datetime | FailedAttempts:int
";

        private readonly IntegrationsFixture fixture;

        public IntegrationsCpwsTests(IntegrationsFixture fixture)
        {
            this.fixture = fixture;
        }

        private void Reset(string subscriptions)
        {
            // <address> becomes the fixture's base address, so channel URLs reach the fake
            // endpoints. The NULL recipient row does not reach the mail's To line.
            fixture.Reset(Columns + subscriptions.Replace("<address>", IntegrationsFixture.Address) + @"
> UNION SELECT ISNULL\(WP1NotificationEmail
| Email
| admin@clinic.test
| NULL
| office@clinic.test
");
            // The ehr endpoint expects the header "X-Key: k1"; the lab endpoint's file is empty,
            // so it is posted to without a header.
            fixture.Put("cpws/ehr", "X-Key: k1");
            fixture.Put("cpws/lab", "");
        }

        private static void SendNotifications() => new CpwsNotification().SendNotifications();

        /// <summary>
        /// Each subscriber is posted the change, with its header when it has one, and the
        /// subscription is marked notified up to the change.
        /// </summary>
        [Fact]
        public void ChangesArePostedToSubscribers()
        {
            Reset(@"| 501 | 31 | <address>cpws/ehr | X-Key: k1 | 2026-12-01 10:00:00 | 0
| 502 | 32 | <address>cpws/lab | NULL | 2026-12-02 11:30:00 | 0
");

            fixture.Run(SendNotifications);

            // Each received notification starts with the endpoint name, so the order shows
            // subscriptions were posted in row order.
            Assert.Equal(new[] { "ehr", "lab" }, fixture.Received("cpws/notifications.txt").Select(n => n.Split(' ')[0]));
            var log = fixture.DbLog();
            Assert.Contains("SET LastNotified = '2026-12-01 10:00:00.000' , FailedAttempts = 0 , NextAttempt = NULL WHERE Subscription = 31", log);
            Assert.Contains("SET LastNotified = '2026-12-02 11:30:00.000' , FailedAttempts = 0 , NextAttempt = NULL WHERE Subscription = 32", log);
            Assert.Empty(fixture.Mails());
        }

        /// <summary>
        /// A refused post is tried again later; at the last attempt the subscription is put in
        /// error and the watchers, administrators and office are mailed; later subscribers on the
        /// same server are still reached.
        /// </summary>
        [Fact]
        public void FailuresAreRetriedThenPutInError()
        {
            // 33 sends a wrong key and fails for the first time. 34 already has two failures and
            // points to an endpoint that answers 404, so this is its third and last attempt. 35
            // shares the ehr server with 33 after both failures.
            Reset(@"| 503 | 33 | <address>cpws/ehr | X-Key: wrong | 2026-12-01 10:00:00 | 0
| 504 | 34 | <address>cpws/gone | X-Key: k1 | 2026-12-01 10:00:00 | 2
| 505 | 35 | <address>cpws/ehr | X-Key: k1 | 2026-12-03 08:00:00 | 0
");

            fixture.Run(SendNotifications);

            var log = fixture.DbLog();
            Assert.Matches(@"SET FailedAttempts = 1 , NextAttempt = '[-0-9:. ]+' WHERE Subscription = 33", log);
            Assert.Contains("SET Status = 'Error', Error = 'Status Code: NotFound | Status Description: Not Found | The remote server returned an error: (404) Not Found.' , FailedAttempts = 3 , NextAttempt = NULL WHERE Subscription = 34", log);
            // The search starts at the first LastNotified update, so it proves 35 was still
            // notified after the failures above it.
            Assert.Contains("WHERE Subscription = 35", log.Substring(log.IndexOf("SET LastNotified")));
            var mail = Assert.Single(fixture.Mails());
            Assert.Contains("To: cpws-watch@clinic.test, admin@clinic.test, office@clinic.test", mail);
            Assert.Contains("We have made 3 attempts to notify " + IntegrationsFixture.Address + "cpws/gone about a change to the following patient:<br/>http://127.0.0.1/cloudpat/wafForm.aspx?_act=Open&_tab=Patient", mail);
        }
    }
}
