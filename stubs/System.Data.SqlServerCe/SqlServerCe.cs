// Stand-in for SQL Server Compact (System.Data.SqlServerCe), whose engine is native Windows code:
// the members the collector calls, handing its statements to SQLite through Mono.Data.Sqlite.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeException : DbException
    {
        public SqlCeException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Unlike SqlServerCe, whose connection is a disposable DbConnection, this stub class has no
    /// Dispose or Close.
    /// </summary>
    public class SqlCeConnection
    {
        internal readonly SqliteConnection Connection;

        public SqlCeConnection(string connectionString)
        {
            // Only Data Source is read; other keys, such as Max Database Size, which SQL Server
            // Compact applies, are ignored here.
            string dataSource = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
            // Like the real engine, an existing database is opened and a missing one is never made.
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = dataSource.Replace('\\', Path.DirectorySeparatorChar);
            builder.FailIfMissing = true;
            Connection = new SqliteConnection(builder.ConnectionString);
        }

        public ConnectionState State
        {
            get { return Connection.State; }
        }

        public void Open()
        {
            try
            {
                Connection.Open();
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }
    }

    public class SqlCeParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        public DbParameter AddWithValue(string parameterName, object value)
        {
            return parameters.AddWithValue(parameterName, value);
        }
    }

    public class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            command = new SqliteCommand(commandText, connection.Connection);
        }

        public SqlCeParameterCollection Parameters
        {
            get { return new SqlCeParameterCollection(command.Parameters); }
        }

        public int ExecuteNonQuery()
        {
            try
            {
                return command.ExecuteNonQuery();
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }
}
