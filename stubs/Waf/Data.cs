// Stand-in for the product's web framework (WAF), a host program to be had nowhere: its database
// helpers. SQL goes through ADO.NET to the provider that DbProviderFactories gives for the
// "dbProvider" setting (System.Data.SqlClient when the setting is absent).
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using CommonObjects.Data;

namespace CommonObjects.Data
{
    public static class DbProvider
    {
        public const string DefaultName = "System.Data.SqlClient";

        public static DbProviderFactory Factory
        {
            get { return DbProviderFactories.GetFactory(WAFdbComponents.ConfigValues.ApplicationSettings.GetSetting("dbProvider", DefaultName)); }
        }
    }
}

namespace WAFdbComponents
{
    public static class CommonDb
    {
        /// <summary>
        /// A quoted T-SQL literal with each ' doubled; null gives ''.
        /// </summary>
        public static string PrepSQL(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// As PrepSQL, or NULL for a null or empty value.
        /// </summary>
        public static string PrepSQLNull(string value)
        {
            return string.IsNullOrEmpty(value) ? "NULL" : PrepSQL(value);
        }

        /// <summary>
        /// The integer, or NULL when the value is not one.
        /// </summary>
        public static string PrepSQLIntNull(string value)
        {
            long number;
            return long.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                ? number.ToString(CultureInfo.InvariantCulture) : "NULL";
        }

        /// <summary>
        /// 1 or 0 from 1/0/true/false in any letter case, else NULL.
        /// </summary>
        public static string PrepSQLBitNull(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                    return "1";
                case "0":
                case "false":
                    return "0";
                default:
                    return "NULL";
            }
        }

        /// <summary>
        /// A 'yyyy-MM-dd' literal from a date written in the FIELD_DISPLAYFORMAT_DATE format, else
        /// NULL.
        /// </summary>
        public static string PrepSQLDateNull(string value)
        {
            DateTime date;
            return DateTime.TryParseExact((value ?? string.Empty).Trim(), SystemStrings.GetSystemString("FIELD_DISPLAYFORMAT_DATE"),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                ? "'" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'" : "NULL";
        }

        /// <summary>
        /// A connection of the configured provider, not opened.
        /// </summary>
        public static IDbConnection CreateDbConnection(string connectionString)
        {
            var connection = DbProvider.Factory.CreateConnection();
            connection.ConnectionString = connectionString;
            return connection;
        }

        /// <summary>
        /// The first column of the first row; null when there is no row, DBNull for NULL.
        /// </summary>
        public static object ExecuteScalar(string connectionString, string sql)
        {
            using (var connection = CreateDbConnection(connectionString))
            using (var command = CreateCommand(connection, sql))
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The number of rows affected.
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, string sql)
        {
            using (var connection = CreateDbConnection(connectionString))
            using (var command = CreateCommand(connection, sql))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// An open reader; disposing it closes its connection.
        /// </summary>
        public static IDataReader ExecuteReader(string connectionString, string sql)
        {
            var connection = CreateDbConnection(connectionString);
            try
            {
                return CreateCommand(connection, sql).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        private static IDbCommand CreateCommand(IDbConnection connection, string sql)
        {
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            return command;
        }
    }
}
