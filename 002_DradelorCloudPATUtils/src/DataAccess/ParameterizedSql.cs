/*
 * Runs SQL against a connection from CommonDb, passing values as command parameters given as
 * alternating name and value arguments. Each method opens its own connection, builds the command
 * through CreateCommand, and disposes both before returning.
 */
using System.Data;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.DataAccess
{
    /// <summary>
    /// Runs SQL whose values travel as parameters, given as name, value, name, value...
    /// </summary>
    public static class ParameterizedSql
    {
        public static int ExecuteNonQuery(string connectionString, string sql, params object[] parameters)
        {
            using (var connection = CommonDb.CreateDbConnection(connectionString))
            using (var command = CreateCommand(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static object ExecuteScalar(string connectionString, string sql, params object[] parameters)
        {
            using (var connection = CommonDb.CreateDbConnection(connectionString))
            using (var command = CreateCommand(connection, sql, parameters))
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The reader's rows copied into a table, so the connection is closed on return.
        /// </summary>
        public static DataTable ExecuteTable(string connectionString, string sql, params object[] parameters)
        {
            using (var connection = CommonDb.CreateDbConnection(connectionString))
            using (var command = CreateCommand(connection, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                var table = new DataTable();
                // Load reads every row before the reader and connection are disposed, so the table
                // stays usable after return.
                table.Load(reader);
                return table;
            }
        }

        private static IDbCommand CreateCommand(IDbConnection connection, string sql, object[] parameters)
        {
            // The connection is opened here, so callers pass one that is not yet open.
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // Items are taken in pairs, and an unpaired last item is ignored; for example, 5 items
            // give two parameters.
            for (var i = 0; i + 1 < parameters.Length; i += 2)
            {
                var parameter = command.CreateParameter();
                // The name must be a string, or the cast throws InvalidCastException.
                parameter.ParameterName = (string)parameters[i];
                // Null becomes DBNull.Value, so the parameter is sent as SQL NULL.
                parameter.Value = parameters[i + 1] ?? System.DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }
}
