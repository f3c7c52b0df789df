/*
 * Uses the client's IPv4 address, converted by IP2Long into a long, and the user's role to ask SQL
 * Server functions whether a login is allowed and whether patient details must be hidden. The
 * static helper puts the office check into a column expression. The verifier captures the login,
 * the lower-cased role, the connection string and the address once, in its constructor, and reuses
 * them in every query.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Dradelor.CloudPAT.Utils.Utils;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.IPAddress
{
    public class OfficeIPAddress
    {
        public string Office { get; set; }

        public long IPFrom { get; set; }

        public long IPTo { get; set; }
    }

    public class OfficeIPAddressVerifier 
    {
        string login;

        string roleName;

        long clientIPAddress;

        string connectionString;

        /// <summary>
        /// Builds a SQL expression that yields 1 when the patient's office is among those the table
        /// function returns for this role and address, else 0. The address is read when this is
        /// called, not taken from a verifier instance.
        /// </summary>
        public static void SetIsAllowPtInfoForIp(Field field, string role)
        {
            string clientIPAddress = Utils.IPAddress.IP2Long(Utils.IPAddress.GetIPv4Address()).ToString();
            field.DBColumnName = "IIF(Patient.Office IN (SELECT Office FROM [dbo].[ufn_GetAllowedOfficesForIp](" +
                CommonDb.PrepSQL(role) + "," + clientIPAddress + ")), 1, 0)";
        }

        Dictionary<string, List<OfficeIPAddress>> officesWithAllowedIPs = new Dictionary<string, List<OfficeIPAddress>>();

        public OfficeIPAddressVerifier(string login, string roleName, string connectionString)
        { 
            this.login = login;
            // Lower-casing lets the role checks below match "Provider" or "PROVIDER"; a null role
            // throws here.
            this.roleName = roleName.ToLower();
            this.connectionString = connectionString;
            this.clientIPAddress = Utils.IPAddress.IP2Long(Utils.IPAddress.GetIPv4Address());
        }

        /// <returns>true - login allowed, false - not allowed</returns>
        public bool IsLoginAllowed()
        {
            // An empty login, or any role other than provider, skips the database and allows the
            // login.
            if (string.IsNullOrEmpty(login) || roleName != "provider")
            {
                return true;
            }

            var query = string.Format("SELECT dbo.ufn_IsAllowLoginForIp ({0},{1})", CommonDb.PrepSQL(login), clientIPAddress);
            // Only a result of exactly 1 allows the login; a NULL or non-int result makes the cast
            // throw.
            return (int)CommonDb.ExecuteScalar(connectionString, query) == 1;
        }

        /// <returns>true - do not allow print Patient Name, DOB and Thn; false - allow</returns>
        public bool IsDataRestricted(string office)
        {
            var query = string.Format("SELECT dbo.ufn_IsAllowPtInfoForIp({0},{1},{2})", CommonDb.PrepSQL(office), clientIPAddress, CommonDb.PrepSQL(roleName));
            // Restricted only when the function returns 0; any other integer counts as allowed.
            return (int)CommonDb.ExecuteScalar(connectionString, query) == 0;
        }

        /// <returns>true - do not allow print Patient Name, DOB and Thn; false - allow</returns>
        public bool IsDataRestricted()
        {
            // Only provider and specialist are handled; every other role throws before any query
            // runs.
            if (roleName != "provider" && roleName != "specialist")
            {
                throw new Exception("Not implemented for role " + roleName);
            }

            var query = string.Format("SELECT dbo.ufn_IsAllowAnyPtInfoForIp({0},{1},{2})", CommonDb.PrepSQL(login), CommonDb.PrepSQL(roleName), clientIPAddress);
            return (int)CommonDb.ExecuteScalar(connectionString, query) == 0;
        }
    }
}
