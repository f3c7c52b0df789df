// Stand-in for the product's web framework (WAF), a host program to be had nowhere: its settings,
// read from the application's appSettings, and the SystemValue table of the database.
using System.Configuration;
using System.Data;

namespace WAFdbComponents
{
    public static class ConfigValues
    {
        public static class ApplicationSettings
        {
            /// <summary>
            /// The appSettings value, or defaultValue when the key is absent.
            /// </summary>
            public static string GetSetting(string key, string defaultValue = null)
            {
                return ConfigurationManager.AppSettings[key] ?? defaultValue;
            }
        }
    }
}

namespace WAFbizComponents
{
    public static class SystemValue
    {
        /// <summary>
        /// The ItemValue of the SystemValue row named itemName, or null when there is none.
        /// </summary>
        public static string ReadValue(string itemName, string connectionString)
        {
            using (var connection = WAFdbComponents.CommonDb.CreateDbConnection(connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT TOP 1 ItemValue FROM SystemValue WHERE ItemName = @ItemName";
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@ItemName";
                    parameter.DbType = DbType.String;
                    parameter.Value = itemName;
                    command.Parameters.Add(parameter);
                    var value = command.ExecuteScalar();
                    return value == null || value is System.DBNull ? null : value.ToString();
                }
            }
        }
    }
}
