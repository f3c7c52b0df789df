/*
 * Process-wide helpers backed by static caches: the connection string comes from app settings
 * once, and the two WP1 base URLs plus the last alert text are read from the SystemValue table and
 * reused for five minutes. SendEmailToAdmins checks that cached alert to drop duplicates, mails
 * every notifying administrator, then writes the new alert, or an empty one on recovery, back to
 * both cache and table; WP1Api reads it to learn whether it starts in an error state.
 * IsSerialNumberValid is independent and checks a nine-digit serial number with a Luhn check
 * digit.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using Dradelor.CloudPAT.Logging.Notification;
using Dradelor.CloudPAT.Utils.Utils;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.WP1
{
    /// <summary>
    /// Various utility functions used throughout the project
    /// </summary>
    public static class WP1Utils
    {
        private static string _connectionString;
        /// <summary>
        /// Time of the last database read; MinValue forces a read on first use.
        /// </summary>
        private static DateTime _lastreadBaseUrls = DateTime.MinValue;
        private static string _wp1BaseUrl;
        private static string _wp1BaseUrl2;
        /// <summary>
        /// Updated both on reload and directly by SendEmailToAdmins, so a just-sent alert is seen
        /// without waiting for a reload.
        /// </summary>
        private static string _lastErrorEmail;
        
        /// <summary>
        /// Cached only once non-empty, so a missing setting is looked up again on every call.
        /// </summary>
        internal static string GetConnectionString()
        {
            if (!string.IsNullOrEmpty(_connectionString))
                return _connectionString;
            _connectionString = ConfigurationManager.AppSettings["connectionString"];
            return _connectionString;
        }
        public static void GetWP1BaseUrls(out string wp1BaseUrl, out string wp1BaseUrl2, out string lastErrorEmail)
        {
            // Reloads when no primary URL is cached yet or the last read is over five minutes old;
            // if the table has no WP1BaseUrl row, every call queries again.
            if (string.IsNullOrEmpty(_wp1BaseUrl) || DateTime.Now > _lastreadBaseUrls.AddMinutes(5))
            {
                const string query = "SELECT [ItemName], [ItemValue] FROM [SystemValue] WHERE [ItemName] IN ('WP1BaseUrl', 'WP1BaseUrl2', 'WP1LastErrorEmail')";
                using (var reader = CommonDb.ExecuteReader(GetConnectionString(), query))
                {
                    // Rows absent from the result leave their previous cached values in place.
                    while (reader.Read())
                    {
                        var itemName = reader.GetValueOrDefault<string>("ItemName");
                        var itemValue = reader.GetValueOrDefault<string>("ItemValue");
                        if (itemName == "WP1BaseUrl")
                        {
                            // Drops one trailing slash so endpoints starting with "/" join
                            // cleanly; "x/" becomes "x", while "x//" keeps one slash.
                            _wp1BaseUrl = itemValue.EndsWith("/") ? itemValue.Substring(0, itemValue.Length - 1) : itemValue;
                        }
                        else if (itemName == "WP1BaseUrl2")
                        {
                            _wp1BaseUrl2 = itemValue.EndsWith("/") ? itemValue.Substring(0, itemValue.Length - 1) : itemValue;
                        }
                        else if(itemName == "WP1LastErrorEmail")
                        {
                            _lastErrorEmail = itemValue;
                        }
                    }
                    _lastreadBaseUrls = DateTime.Now;
                }
            }
            wp1BaseUrl = _wp1BaseUrl;
            wp1BaseUrl2 = _wp1BaseUrl2;
            lastErrorEmail = _lastErrorEmail;
        }
        public static void SendEmailToAdmins(string message, bool clearErrors = false)
        {
            string wp1Url;
            string wp1BaseUrl2;
            string lastErrorMessage;
            GetWP1BaseUrls(out wp1Url, out wp1BaseUrl2, out lastErrorMessage);
            // Only an exact match with the stored alert is suppressed; any different text,
            // including the recovery message, is sent.
            if (message == lastErrorMessage)
            {
                // Don't send the same mail again
                return;
            }
            var conStr = GetConnectionString();
            var mailList = new List<string>();
            // Recipients are distinct non-null emails of logins whose role is named administrator
            // and whose Notify flag is 1.
            const string roleQuery = "SELECT DISTINCT Email FROM Login WHERE Role IN (SELECT Role FROM Role WHERE Role_name = 'administrator') AND Email IS NOT NULL AND Notify=1";
            using (var reader = CommonDb.ExecuteReader(conStr, roleQuery))
            {
                while (reader.Read())
                    mailList.Add(reader[0].ToString());
            }
            var emailSender = new EmailSender(mailList.ToArray(), "WP1 Connection Status",message) {IsBodyHTML = true}; ;
            emailSender.SendMessage(true);
            // The cache is updated directly, so the next call sees this message even before a
            // reload.
            _lastErrorEmail = clearErrors ? string.Empty : message;
            // Single quotes are doubled because the value is spliced into the SQL literal below,
            // e.g. it's becomes it''s; a null message or a recovery stores an empty string.
            var storedMessage = clearErrors || message == null ? string.Empty : message.Replace("'", "''");
            var query = "UPDATE [SystemValue] SET [ItemValue] = '" + storedMessage + "' WHERE [ItemName] = 'WP1LastErrorEmail'";
            CommonDb.ExecuteNonQuery(conStr, query);
        }
        /// <summary>
        /// Returns false with a user-facing message on the first rule that fails, or true with an
        /// empty message.
        /// </summary>
        public static bool IsSerialNumberValid(string serialNumber, out string message)
        {
            // Checked first because the check digit alone would accept all zeros: the sum is 0, so
            // the expected digit is 0.
            if (serialNumber == "000000000")
            {
                message = "Please enter a serial number that is not all zeros.";
                return false;
            }
            int intSerialNumber;
            // Exactly 9 characters are required, all of them digits: no sign or white space.
            if (serialNumber.Length != 9 || !int.TryParse(serialNumber, NumberStyles.None, CultureInfo.InvariantCulture, out intSerialNumber))
            {
                message = "Please enter a numeric 9-digit serial number.";
                return false;
            }
            
            
            // Calculate control digit
            int cd = 0;
            // Luhn check over the first eight digits, doubling the digit at each odd index; for
            // 123456782 the terms are 1, 4, 3, 8, 5, 3, 7, 7, summing to 38.
            for (int i = 0; i < 8; i++)
            {
                // Subtracting '0' turns the digit character into its value 0 to 9.
                var digit = serialNumber[i] - '0';
                digit *= 1 + (i % 2);
                if (digit > 9)
                {
                    // For doubled values 10 to 18 this equals subtracting 9, e.g. 16 gives 7.
                    digit = (digit % 10) + 1;
                }
                cd += digit;
            }
            cd %= 10;

            // Gives the digit that lifts the sum to a multiple of ten: 38 leaves 8, then 2,
            // matching the last digit of 123456782; a sum ending in 0 gives 0.
            if (cd != 0) cd = 10 - cd;

            // Get the last control digit
            var sn = serialNumber[8] - '0';
            if (sn != cd)
            {
                message = "The serial number that you entered is invalid.";
                return false;
            }
            message = string.Empty;
            return true;
        }
    }
}
