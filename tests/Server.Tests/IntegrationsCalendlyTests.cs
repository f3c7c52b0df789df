/*
 * Runs the Calendly import against the integrations fixture and checks what it left behind. Each
 * test resets the fixture's scripted database answers and the files its fake services serve. It
 * then runs the code inside the fixture and reads back the SQL log, the requests and tokens the
 * services recorded, and the mails sent. Keys always goes first, so every test has the stored
 * OAuth values and an administrator address to mail. The client file must hold the same values, or
 * the token refresh fails. All tests in the "integrations" xUnit collection share one fixture and
 * never run in parallel.
 */
using System;
using System.Linq;
using Dradelor.CloudPAT.Utils.Calendly;
using Dradelor.CloudPAT.Utils.Models;
using Dradelor.CloudPAT.Utils.ObjectActions;
using Xunit;

namespace Server.Tests
{
    [Collection("integrations")]
    public class IntegrationsCalendlyTests
    {
        /// <summary>
        /// Each "&gt; " line is a pattern for the SQL to answer; the brackets are escaped, so it is
        /// read as a regular expression. The "| " lines under it give the column header and the
        /// rows returned.
        /// </summary>
        private const string Keys = @"
> SELECT \[ItemName\], \[ItemValue\] FROM \[SystemValue\]
| ItemName | ItemValue
| CalendlyClientId | cloudpat
| CalendlyClientSecret | cal-secret
| CalendlyRefreshToken | first-refresh
> Role_name = 'administrator'
| Email
| admin@clinic.test
";

        private readonly IntegrationsFixture fixture;

        public IntegrationsCalendlyTests(IntegrationsFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The client file repeats the id, secret and refresh token from Keys, separated by spaces,
        /// so the fake OAuth server accepts the refresh that starts every run.
        /// </summary>
        private void Reset(string dbScript)
        {
            fixture.Reset(Keys + dbScript);
            fixture.Put("oauth/clients.txt", "cloudpat cal-secret first-refresh");
        }

        /// <summary>
        /// Kept static and parameterless so it can be handed to fixture.Run as a delegate.
        /// </summary>
        private static void PullNewEvents() => new CalendlyProcess().PullNewEvents();

        /// <summary>
        /// Reads the connection string from app settings inside the run, so the fixture's
        /// configuration must provide it; no physician is set on the appointment.
        /// </summary>
        private static void InsertWithoutPhysician() => AppointmentActions.InsertNewAppointment(System.Configuration.ConfigurationManager.AppSettings["connectionString"],
            new Appointment { Patient = 501, Type = "Sleep consult", ExternalId = "ev-new" });

        /// <summary>
        /// The start is hoursAhead from now in UTC and the end one hour later, so the window test
        /// holds whenever it runs. created_at is fixed, so the audit columns of the insert can be
        /// matched exactly.
        /// </summary>
        private static string Event(string uuid, string status, double hoursAhead)
        {
            var start = DateTime.UtcNow.AddHours(hoursAhead);
            return "{\"uuid\":\"" + uuid + "\",\"status\":\"" + status + "\",\"start_time\":\"" + start.ToString("yyyy-MM-ddTHH:mm:ssZ")
                + "\",\"end_time\":\"" + start.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\",\"created_at\":\"2026-01-05T09:00:00Z\",\"event_type\":{\"name\":\"Sleep consult\"}}";
        }

        /// <summary>
        /// Over two pages of events: the cancelled one is cancelled, the imported one skipped, the
        /// new one booked for the patient whose chart id its invitee gave, by the invitee's login;
        /// the refresh token is rotated and the new one stored.
        /// </summary>
        [Fact]
        public void EventsBecomeAppointments()
        {
            // ev-seen already has appointment 40, so it must be skipped. The invitee's email maps
            // to login 12, and the trimmed chart id maps to patient 501. The \s+ lets the lookup
            // SQL break across lines.
            Reset(@"
> WHERE \[ExternalId\] = 'ev-seen'
| Appointment:int
| 40
> WHERE AppointmentEmail = 'dr.lee@clinic.test'
| Login:int
| 12
> ChartId = 'C-100'\s+AND\s+AppointmentType.Name = 'Sleep consult'
| Patient:int
| 501
");
            // There are four events; with the page size of 2 seen in the request check, they span
            // two pages. The event 90 hours ahead is expected to be left out, while the ones 2 to
            // 5 hours ahead are handled.
            fixture.Put("calendly/events.json", "[" + string.Join(",", Event("ev-new", "active", 5), Event("ev-gone", "canceled", 2), Event("ev-later", "active", 90), Event("ev-seen", "active", 3)) + "]");
            // The first invitee gives no answers, so the id comes from the second; its padded "
            // C-100 " checks that the answer is trimmed before lookup.
            fixture.Put("calendly/invitees/ev-new.json", "[{\"email\":\"other@clinic.test\",\"questions_and_answers\":[]},"
                + "{\"email\":\"dr.lee@clinic.test\",\"questions_and_answers\":[{\"question\":\"PatientID (appears in the sleep report)\",\"answer\":\" C-100 \"}]}]");

            fixture.Run(PullNewEvents);

            var log = fixture.DbLog();
            // The fake OAuth server records the tokens it issued; the first word is the new
            // refresh token, which must be written back to SystemValue.
            var issued = fixture.Received("oauth/cloudpat.txt")[0].Split(' ');
            Assert.Contains("UPDATE [SystemValue] SET [ItemValue] = '" + issued[0] + "' WHERE [ItemName] = 'CalendlyRefreshToken'", log);
            Assert.Contains("SET Status = 'Cancelled' , PatientStatus = 'Declined'", log);
            Assert.Contains("WHERE [ExternalId] = 'ev-gone' AND Status = 'Booked'", log);
            // The IF NOT EXISTS guard keeps a rerun from inserting ev-new twice. Login 12 fills
            // the physician column and both audit login columns.
            Assert.Matches(@"IF NOT EXISTS \(SELECT 1 FROM \[dbo\]\.\[Appointment\] WHERE ExternalId = 'ev-new'\) INSERT INTO \[Appointment\] .* VALUES \(501 , '[-0-9: ]+' , '[-0-9: ]+' , 'Sleep consult' , 'Booked' , 'Accepted' , 12 , '2026-01-05 09:00:00' , 12 , '2026-01-05 09:00:00' , 12 , 'ev-new'\)", log);
            // The closing parenthesis matches ev-seen only as the last value of an insert, so its
            // lookup may still appear in the log.
            Assert.DoesNotContain("'ev-seen')", log);
            Assert.DoesNotContain("ev-later", log);
            var pages = fixture.Received("requests.log").Where(r => r.Contains("/users/me/events")).ToList();
            Assert.Equal(2, pages.Count);
            Assert.Contains("page_size=2&page_number=2", pages[1]);
            Assert.Empty(fixture.Mails());
        }

        /// <summary>
        /// An error answer stops the run with a mail telling the service's message; a refresh token
        /// already used is refused, and the failure is mailed too.
        /// </summary>
        [Fact]
        public void ErrorAnswersAndUsedTokensAreMailed()
        {
            // No invitee file is served for ev-1, so the invitee request is answered as not found
            // and the run stops with a mail.
            Reset("");
            fixture.Put("calendly/events.json", "[" + Event("ev-1", "active", 1) + "]");

            fixture.Run(PullNewEvents);
            Assert.Contains("Error in Calendly.GetEventInvitees: The resource was not found", Assert.Single(fixture.Mails()));

            // The scripted database still returns the refresh token the first run already used, so
            // the server refuses it with 400. The events request count stays at one, which shows
            // this run stopped before fetching events.
            fixture.Run(PullNewEvents);
            Assert.Contains("Exception: The remote server returned an error: (400) Bad Request.", fixture.Mails().Single(m => m.Contains("Exception")));
            Assert.Equal(1, fixture.Received("requests.log").Count(r => r.Contains("/users/me/events")));
        }

        /// <summary>
        /// A patient id that matches no patient is shown in the mail as the invitee typed it.
        /// </summary>
        [Fact]
        public void UnknownPatientIdIsMailedAsTyped()
        {
            // Only the login lookup is answered; the chart id lookup gets no rows, so the patient
            // is unknown.
            Reset("> AppointmentEmail\n| Login:int\n| 12\n");
            fixture.Put("calendly/events.json", "[" + Event("ev-new", "active", 5) + "]");
            fixture.Put("calendly/invitees/ev-new.json", "[{\"email\":\"dr.lee@clinic.test\",\"questions_and_answers\":[{\"question\":\"PatientID (appears in the sleep report)\",\"answer\":\"<C-100>\"}]}]");

            fixture.Run(PullNewEvents);
            // The typed answer is HTML-encoded in the mail body.
            Assert.Contains("Patient ID '&lt;C-100&gt;'", Assert.Single(fixture.Mails()));
        }

        /// <summary>
        /// An appointment without a physician is inserted with a null physician.
        /// </summary>
        [Fact]
        public void AppointmentWithoutPhysicianIsInserted()
        {
            Reset("");
            fixture.Run(InsertWithoutPhysician);
            // The unset start and end are written as DateTime.MinValue, and the missing physician
            // as NULL, just before the external id.
            Assert.Contains("'0001-01-01 00:00:00' , NULL , 'ev-new')", fixture.DbLog());
        }
    }
}
