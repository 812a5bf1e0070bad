// Stand-in for the WND3000 server database (a host that is not here): the wind_data rows go into the SQLite file
// named by the environment variable WND3000_DB, by default WND3000.db beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace WND3000.DB
{
    public class WNDDBDataContext : IDisposable
    {
        public const string DatabaseVariable = "WND3000_DB";

        private readonly SqliteConnection _connection;

        public WNDDBDataContext()
        {
            string fileName = Environment.GetEnvironmentVariable(DatabaseVariable);
            if (string.IsNullOrEmpty(fileName))
                fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WND3000.db");
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder() { DataSource = fileName, Pooling = false }.ConnectionString);
            _connection.Open();
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE IF NOT EXISTS wind_data (acq_time DATETIME NOT NULL, door_length INT NOT NULL, resolution REAL NOT NULL, data BLOB, heading REAL NOT NULL, pitch REAL NOT NULL)";
                command.ExecuteNonQuery();
            }
            wind_data = new WindDataTable();
        }

        public WindDataTable wind_data { get; private set; }

        public void SubmitChanges()
        {
            using (var transaction = _connection.BeginTransaction())
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO wind_data (acq_time, door_length, resolution, data, heading, pitch) VALUES (@acq_time, @door_length, @resolution, @data, @heading, @pitch)";
                foreach (var row in wind_data.Pending)
                {
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@acq_time", row.acq_time);
                    command.Parameters.AddWithValue("@door_length", row.door_length);
                    command.Parameters.AddWithValue("@resolution", row.resolution);
                    command.Parameters.AddWithValue("@data", (object)row.data ?? DBNull.Value);
                    command.Parameters.AddWithValue("@heading", row.heading);
                    command.Parameters.AddWithValue("@pitch", row.pitch);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            wind_data.Pending.Clear();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    public class WindDataTable
    {
        internal readonly List<wind_data> Pending = new List<wind_data>();

        public void InsertOnSubmit(wind_data row)
        {
            Pending.Add(row);
        }
    }

    public class wind_data
    {
        public DateTime acq_time { get; set; }
        public int door_length { get; set; }
        public float resolution { get; set; }
        public byte[] data { get; set; }
        public float heading { get; set; }
        public float pitch { get; set; }
    }
}
