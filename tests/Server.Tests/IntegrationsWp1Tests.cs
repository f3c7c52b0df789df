/*
 * Exercises WP1Api against the fake WP1 cloud. Helpers run a sequence of calls inside the fixture
 * and pass each call's success flag and LastMessage back through IntegrationsFixture.Result, which
 * fixture.Run returns. Two base URLs come from SystemValue: the primary ends with a slash and the
 * secondary doesn't, and requests on both sites are joined correctly. A "<site>.down" marker file
 * under the fixture's data folder makes that site fail, which drives the fallback and the failure
 * and recovery mails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dradelor.CloudPAT.Utils.WP1;
using Dradelor.CloudPAT.Utils.WP1.Classes;
using Xunit;

namespace Server.Tests
{
    [Collection("integrations")]
    public class IntegrationsWp1Tests
    {
        /// <summary>
        /// The fake cloud knows this serial with PIN 4321, as Reset writes to devices.txt.
        /// </summary>
        private const string Serial = "123456782";
        /// <summary>
        /// Answers the base URL query; RecoveryIsMailedOnce appends a WP1LastErrorEmail row to this
        /// same result table.
        /// </summary>
        private const string Urls = @"
> WHERE \[ItemName\] IN \('WP1BaseUrl'
| ItemName | ItemValue
| WP1BaseUrl | " + IntegrationsFixture.Address + @"wp1/a/
| WP1BaseUrl2 | " + IntegrationsFixture.Address + @"wp1/b
";
        private const string Admins = @"
> Role_name = 'administrator'
| Email
| admin@clinic.test
";

        private readonly IntegrationsFixture fixture;

        public IntegrationsWp1Tests(IntegrationsFixture fixture)
        {
            this.fixture = fixture;
        }

        private void Reset(string dbScript)
        {
            fixture.Reset(dbScript + Admins);
            fixture.Put("wp1/devices.txt", Serial + " 4321");
        }

        /// <summary>
        /// bool's string form gives "True" or "False", followed by the message left by the call.
        /// </summary>
        private static string Step(WP1Api api, bool succeeded) => succeeded + " " + api.LastMessage;

        private static void Down(string site, bool down)
        {
            var path = Path.Combine(IntegrationsFixture.Data, "wp1", site + ".down");
            // File.Delete does not throw when the marker is already absent, so clearing a site
            // that was never down is harmless.
            if (down) File.WriteAllText(path, ""); else File.Delete(path);
        }

        /// <summary>
        /// The order matters because each call changes the device's state on the cloud. The second
        /// registration is refused as a duplicate, and a wrong PIN fails authentication. After
        /// unregistering, authentication finds no registration. A fresh registration can then be
        /// removed, after which unregistering is refused.
        /// </summary>
        private static void Lifecycle()
        {
            var api = new WP1Api();
            Credentials link;
            IntegrationsFixture.Result(new List<string>
            {
                Step(api, api.DeviceRegistration(Serial, "4321", "fixed", "ACME", 3, "lab@clinic.test", "h4sh")),
                Step(api, api.DeviceRegistration(Serial, "4321", "fixed", "ACME", 3, "lab@clinic.test", "h4sh")),
                Step(api, api.Authentication(Serial, "9999")),
                Step(api, api.Authentication(Serial, "4321")),
                Step(api, api.DeviceResetCounter(Serial, "4321")),
                Step(api, api.GetDeviceLink(Serial, "4321", out link)) + " " + (link != null),
                Step(api, api.DeviceUnregister(Serial, "4321")),
                Step(api, api.Authentication(Serial, "4321")),
                Step(api, api.DeviceRegistration(Serial, "4321", "fixed", "ACME", 3, "lab@clinic.test", "h4sh")),
                Step(api, api.DeviceRemove(Serial, "4321")),
                Step(api, api.DeviceUnregister(Serial, "4321"))
            }.ToArray());
        }

        /// <summary>
        /// With site a down, registration tries a three times and then succeeds on b. With both
        /// down, authentication tries each site three times, giving the ten requests checked. A
        /// fresh WP1Api instance, which never had an answer, throws instead of returning false, and
        /// its message is kept as the third result.
        /// </summary>
        private static void Fallback()
        {
            var api = new WP1Api();
            Down("a", true);
            var steps = new List<string> { Step(api, api.DeviceRegistration(Serial, "4321", "fixed", "ACME", 3, "lab@clinic.test", "h4sh")) };
            Down("b", true);
            steps.Add(Step(api, api.Authentication(Serial, "4321")));
            try
            {
                new WP1Api().Authentication(Serial, "4321");
            }
            catch (Exception ex)
            {
                steps.Add(ex.Message);
            }
            IntegrationsFixture.Result(steps.ToArray());
        }

        /// <summary>
        /// Two successful primary calls on one instance, to show the recovery mail is sent once and
        /// not per call.
        /// </summary>
        private static void TwoCalls()
        {
            var api = new WP1Api();
            IntegrationsFixture.Result(new[] { Step(api, api.DeviceRegistration(Serial, "4321", "fixed", "ACME", 3, "lab@clinic.test", "h4sh")), Step(api, api.Authentication(Serial, "4321")) });
        }

        /// <summary>
        /// A device is registered, authenticated, reset, linked, unregistered and removed, each
        /// answer as the cloud gives it.
        /// </summary>
        [Fact]
        public void DeviceCallsGetTheCloudsAnswers()
        {
            Reset(Urls);

            Assert.Equal(new[]
            {
                "True Successful call to WP1.", "False The device is already registered.", "False Wrong serial number or PIN.",
                "True Successful call to WP1.", "True Successful call to WP1.", "True Successful call to WP1. True", "True Successful call to WP1.",
                "False The serial number is not registered.", "True Successful call to WP1.", "True Successful call to WP1.", "False The serial number is not registered."
            }, (string[])fixture.Run(Lifecycle));
            // The registration body adds fixed client, version and region values, and builds the
            // completion callback URL from the hash argument.
            Assert.Contains("POST /wp1/a/device {\"Sn\":\"123456782\",\"Pin\":\"4321\",\"Client\":\"CloudPAT\",\"Version\":\"5.2\",\"EmailForNotifications\":\"lab@clinic.test\","
                + "\"TestCompletionApi\":\"http://127.0.0.1/cloudpat/wp1done?token=h4sh\",\"Region\":\"US\",\"CompanyCode\":\"ACME\",\"Policy\":{\"ErrorHandler\":\"email\",\"NumberOfRetries\":3,\"PinType\":\"fixed\"}}",
                fixture.Received("requests.log"));
            Assert.Contains("DELETE /wp1/a/device/123456782 {\"Pin\":\"4321\",\"Client\":\"CloudPAT\",\"Version\":\"5.2\"}", fixture.Received("requests.log"));
            Assert.Empty(fixture.Mails());
        }

        /// <summary>
        /// Three failed tries on the first URL go on to the second, and the administrators hear of
        /// it; when both fail the call fails, or throws when no answer was ever had.
        /// </summary>
        [Fact]
        public void RetriesFallBackToTheSecondUrl()
        {
            Reset(Urls);

            Assert.Equal(new[]
            {
                "True Successful call to WP1.", "False Unknown response:There is a communications issue, please try again later.",
                "Cannot get data from URL:" + IntegrationsFixture.Address + "wp1/b/watchpat/authenticate/123456782. Request returned null."
            }, (string[])fixture.Run(Fallback));
            // The first 11 characters hold the method and the site, such as "POST /wp1/a".
            var requests = fixture.Received("requests.log").Select(r => r.Substring(0, 11)).ToArray();
            Assert.Equal(new[] { "POST /wp1/a", "POST /wp1/a", "POST /wp1/a", "POST /wp1/b", "POST /wp1/a", "POST /wp1/a", "POST /wp1/a", "POST /wp1/b", "POST /wp1/b", "POST /wp1/b" },
                requests.Take(10));
            var mails = fixture.Mails();
            Assert.Contains(mails, m => m.Contains("Three attempts to call WP1 API failed, URL for fallback was used successfully."));
            Assert.Contains(mails, m => m.Contains("Three attempts to call WP1 API failed, on both primary and secondary URLs."));
            // The last failure message is stored in SystemValue, which is how a later success
            // knows a recovery mail is due.
            Assert.Contains("UPDATE [SystemValue] SET [ItemValue] = 'Three attempts to call WP1 API failed, on both primary and secondary URLs.' WHERE [ItemName] = 'WP1LastErrorEmail'", fixture.DbLog());
        }

        /// <summary>
        /// After a failure was mailed, the first success is mailed once and the stored failure
        /// cleared; later successes are not mailed again.
        /// </summary>
        [Fact]
        public void RecoveryIsMailedOnce()
        {
            Reset(Urls + "| WP1LastErrorEmail | Three attempts to call WP1 API failed, on both primary and secondary URLs.\n");

            fixture.Run(TwoCalls);

            Assert.Contains("WP1 API was called successfully on primary URL.", Assert.Single(fixture.Mails()));
            // Storing an empty value clears the failure, so the second successful call sends no
            // mail.
            Assert.Contains("UPDATE [SystemValue] SET [ItemValue] = '' WHERE [ItemName] = 'WP1LastErrorEmail'", fixture.DbLog());
        }
    }
}
