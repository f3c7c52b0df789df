// Stand-in for SQL Server, which no machine here has and no package replaces: an ADO.NET provider
// (registered with DbProviderFactories under the invariant name SqlServerStandIn) whose commands are
// answered from a script and written to a log, as Script.cs describes. Connection string:
// "Script=path of the script;Log=path of the log", relative paths from the program's folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace SqlServerStandIn
{
    public sealed class ScriptedFactory : DbProviderFactory
    {
        public static readonly ScriptedFactory Instance = new ScriptedFactory();

        public override DbConnection CreateConnection() { return new ScriptedConnection(); }
        public override DbCommand CreateCommand() { return new ScriptedCommand(); }
        public override DbParameter CreateParameter() { return new ScriptedParameter(); }
    }

    public class ScriptedConnection : DbConnection
    {
        private ConnectionState state = ConnectionState.Closed;

        public override string ConnectionString { get; set; }
        /// <summary>
        /// Database is always empty here, whereas SqlConnection gives the name of the current
        /// database.
        /// </summary>
        public override string Database { get { return string.Empty; } }
        public override string DataSource { get { return ScriptPath; } }
        public override string ServerVersion { get { return "stand-in"; } }
        public override ConnectionState State { get { return state; } }

        internal string ScriptPath { get { return Setting("Script"); } }
        internal string LogPath { get { return Setting("Log"); } }

        private string Setting(string key)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString ?? string.Empty };
            object value;
            // A relative path is taken from the program's folder.
            return builder.TryGetValue(key, out value) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value.ToString()) : null;
        }

        /// <summary>
        /// Open and Close only switch the state and no server is contacted, so a wrong data source
        /// never fails here as it does with SqlConnection.
        /// </summary>
        public override void Open() { state = ConnectionState.Open; }
        public override void Close() { state = ConnectionState.Closed; }
        /// <summary>
        /// ChangeDatabase does nothing in this stub, while SqlConnection switches to the named
        /// database.
        /// </summary>
        public override void ChangeDatabase(string databaseName) { }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            Script.Log(LogPath, "BEGIN TRANSACTION");
            return new ScriptedTransaction(this, isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new ScriptedCommand { Connection = this };
        }
    }

    public class ScriptedTransaction : DbTransaction
    {
        private readonly ScriptedConnection connection;
        private readonly IsolationLevel isolationLevel;

        public ScriptedTransaction(ScriptedConnection connection, IsolationLevel isolationLevel)
        {
            this.connection = connection;
            this.isolationLevel = isolationLevel;
        }

        public override IsolationLevel IsolationLevel { get { return isolationLevel; } }
        protected override DbConnection DbConnection { get { return connection; } }
        /// <summary>
        /// Commit and Rollback only write a log line, so nothing is kept or undone as it would be
        /// in a SQL Server transaction.
        /// </summary>
        public override void Commit() { Script.Log(connection.LogPath, "COMMIT"); }
        public override void Rollback() { Script.Log(connection.LogPath, "ROLLBACK"); }
    }

    public class ScriptedCommand : DbCommand
    {
        private readonly ScriptedParameterCollection parameters = new ScriptedParameterCollection();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }

        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new ScriptedParameter(); }

        private DataTable Run(out int count)
        {
            var connection = (ScriptedConnection)DbConnection;
            if (connection == null || connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The connection is not open.");
            }
            // Every command is answered by Script.Answer from the script file instead of by SQL
            // Server. Only CommandText and the parameters are passed on; CommandType,
            // CommandTimeout and the transaction are not.
            return Script.Answer(connection.ScriptPath, connection.LogPath, CommandText, parameters.Cast<IDataParameter>(), out count);
        }

        public override int ExecuteNonQuery()
        {
            int count;
            Run(out count);
            return count;
        }

        public override object ExecuteScalar()
        {
            int count;
            var rows = Run(out count);
            return rows.Rows.Count == 0 || rows.Columns.Count == 0 ? null : rows.Rows[0][0];
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            int count;
            var rows = Run(out count);
            // The connection holds nothing to release, so the reader need not close it.
            return rows.CreateDataReader();
        }
    }

    public class ScriptedParameter : DbParameter
    {
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override int Size { get; set; }
        public override void ResetDbType() { DbType = DbType.String; }
    }

    public class ScriptedParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        public override int Count { get { return items.Count; } }
        public override object SyncRoot { get { return items; } }

        public override int Add(object value) { items.Add((DbParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (var value in values) { Add(value); } }
        public override void Clear() { items.Clear(); }
        public override bool Contains(object value) { return items.Contains((DbParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public override int IndexOf(object value) { return items.IndexOf((DbParameter)value); }
        public override int IndexOf(string parameterName) { return items.FindIndex(p => p.ParameterName == parameterName); }
        public override void Insert(int index, object value) { items.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { items.Remove((DbParameter)value); }
        public override void RemoveAt(int index) { items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { items.RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return items[IndexOf(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { items[index] = value; }
        protected override void SetParameter(string parameterName, DbParameter value) { items[IndexOf(parameterName)] = value; }
    }
}
