// Stand-in replacement for SQL Server Compact's System.Data.SqlServerCe (not served by any registry here).
// The database lives in an SQLite file at DataSource, through Microsoft.Data.Sqlite.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get { return TryGetValue("Data Source", out object value) ? (string)value : null; }
            set { this["Data Source"] = value; }
        }

        public int MaxDatabaseSize
        {
            get { return TryGetValue("Max Database Size", out object value) ? Convert.ToInt32(value) : 0; }
            set { this["Max Database Size"] = value; }
        }

        public int TempFileMaxSize
        {
            get { return TryGetValue("Temp File Max Size", out object value) ? Convert.ToInt32(value) : 0; }
            set { this["Temp File Max Size"] = value; }
        }
    }

    /// <summary>
    /// A connection to the SQLite file named by the SQL Server Compact connection string's Data Source.
    /// Pooling is off so that a closed file can be deleted or replaced at once.
    /// </summary>
    public class SqlCeConnection : SqliteConnection
    {
        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return base.ConnectionString; }
            set
            {
                var source = new SqlCeConnectionStringBuilder() { ConnectionString = value ?? string.Empty };
                base.ConnectionString = new SqliteConnectionStringBuilder() { DataSource = source.DataSource, Pooling = false }.ConnectionString;
            }
        }
    }
}
