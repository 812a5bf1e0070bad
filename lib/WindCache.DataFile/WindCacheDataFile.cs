/*
 * Wraps one open database connection as a wind data file with two tables, wind profiles and
 * summary rows. Each table is a WindCacheTable built from column definitions plus a read delegate
 * and a values delegate that must follow the same column order. Rows are queued with
 * InsertOnSubmit, written in one transaction by SubmitChanges, and read back in time order. A read
 * is cached until the next successful submit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace WindCache.DataFile
{
    /// <summary>
    /// 风廓线数据文件（.wdf）：Wind_Data 与 Basic_Info 两张表
    /// </summary>
    public class WindCacheDataFile : IDisposable
    {
        private readonly IDbConnection _connection;
        private readonly bool _openedHere;

        public WindCacheDataFile(IDbConnection connection)
        {
            _connection = connection;
            // Tracks whether this object opened the connection, so Dispose closes only a
            // connection it opened and leaves a caller's open connection alone.
            if (_connection.State == ConnectionState.Closed)
            {
                _connection.Open();
                _openedHere = true;
            }

            // Reader ordinals 0 to 7 must match the order of the definitions, because the SELECT
            // lists columns in that order; the values array must follow the same order for INSERT.
            Wind_Data = new WindCacheTable<Wind_Data>(_connection, "Wind_Data", "Acq_time",
                new[] { "Acq_time DATETIME NOT NULL", "Data IMAGE", "Door_length INT NOT NULL", "Longitude REAL", "Latitude REAL", "Altitude REAL", "Heading REAL NOT NULL", "Pitch REAL NOT NULL" },
                r => new Wind_Data()
                {
                    Acq_time = r.GetDateTime(0),
                    Data = r.IsDBNull(1) ? null : (byte[])r.GetValue(1),
                    Door_length = r.GetInt32(2),
                    Longitude = ReadNullable(r, 3),
                    Latitude = ReadNullable(r, 4),
                    Altitude = ReadNullable(r, 5),
                    Heading = r.GetFloat(6),
                    Pitch = r.GetFloat(7)
                },
                w => new object[] { w.Acq_time, w.Data, w.Door_length, w.Longitude, w.Latitude, w.Altitude, w.Heading, w.Pitch });

            Basic_Info = new WindCacheTable<Basic_Info>(_connection, "Basic_Info", "Start_time",
                new[] { "Average_type INT NOT NULL", "Data_count INT NOT NULL", "Start_time DATETIME NOT NULL", "End_time DATETIME NOT NULL" },
                r => new Basic_Info()
                {
                    Average_type = r.GetInt32(0),
                    Data_count = r.GetInt32(1),
                    Start_time = r.GetDateTime(2),
                    End_time = r.GetDateTime(3)
                },
                b => new object[] { b.Average_type, b.Data_count, b.Start_time, b.End_time });
        }

        public WindCacheTable<Wind_Data> Wind_Data { get; private set; }

        public WindCacheTable<Basic_Info> Basic_Info { get; private set; }

        /// <summary>
        /// 在新文件中建表
        /// </summary>
        public void CreateDatabase()
        {
            // Both tables must exist before any submit or read; this is only for a newly created
            // file.
            Wind_Data.Create();
            Basic_Info.Create();
        }

        /// <summary>
        /// 写入所有待插入的行
        /// </summary>
        public void SubmitChanges()
        {
            // Both tables are written in one transaction. If either insert throws, the transaction
            // is disposed without Commit, so nothing from this call is kept.
            using (var transaction = _connection.BeginTransaction())
            {
                Wind_Data.Submit(transaction);
                Basic_Info.Submit(transaction);
                transaction.Commit();
            }
            // Runs only after Commit succeeds. After a failure the queued rows stay pending and
            // are written again by the next SubmitChanges.
            Wind_Data.Submitted();
            Basic_Info.Submitted();
        }

        public void Dispose()
        {
            if (_openedHere)
                _connection.Close();
        }

        /// <summary>
        /// Maps a database NULL in a REAL column to a null float.
        /// </summary>
        private static float? ReadNullable(IDataRecord record, int i)
        {
            return record.IsDBNull(i) ? (float?)null : record.GetFloat(i);
        }
    }

    /// <summary>
    /// 数据文件中的一张表：按时间顺序的行，读取一次后缓存，直到再次提交
    /// </summary>
    public class WindCacheTable<T> : IEnumerable<T>
    {
        private readonly IDbConnection _connection;
        private readonly string _name;
        private readonly string _orderBy;
        private readonly string[] _columnDefinitions;
        /// <summary>
        /// Bare column names, taken as the text before the first space of each definition:
        /// "Acq_time DATETIME NOT NULL" gives "Acq_time".
        /// </summary>
        private readonly string[] _columns;
        private readonly Func<IDataRecord, T> _read;
        private readonly Func<T, object[]> _values;
        /// <summary>
        /// Rows queued by InsertOnSubmit but not yet committed.
        /// </summary>
        private readonly List<T> _pending = new List<T>();
        /// <summary>
        /// Cached query result; null means the next enumeration queries the table again.
        /// </summary>
        private List<T> _rows;

        internal WindCacheTable(IDbConnection connection, string name, string orderBy, string[] columnDefinitions,
            Func<IDataRecord, T> read, Func<T, object[]> values)
        {
            _connection = connection;
            _name = name;
            _orderBy = orderBy;
            _columnDefinitions = columnDefinitions;
            _columns = columnDefinitions.Select(c => c.Split(' ')[0]).ToArray();
            _read = read;
            _values = values;
        }

        /// <summary>
        /// Only queues the row; nothing reaches the file until SubmitChanges on the owning file.
        /// </summary>
        public void InsertOnSubmit(T row)
        {
            _pending.Add(row);
        }

        internal void Create()
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = string.Format("CREATE TABLE {0} ({1})", _name, string.Join(", ", _columnDefinitions));
                command.ExecuteNonQuery();
            }
        }

        internal void Submit(IDbTransaction transaction)
        {
            // With nothing queued, no command is built, so an empty submit is a no-op inside the
            // transaction.
            if (_pending.Count == 0) return;
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                // One parameterised INSERT is reused for every row, with parameters named "@" plus
                // the column, for example @Acq_time.
                command.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", _name,
                    string.Join(", ", _columns), string.Join(", ", _columns.Select(c => "@" + c)));
                foreach (var row in _pending)
                {
                    // Parameters are rebuilt per row from the values delegate, matched to columns
                    // by index.
                    command.Parameters.Clear();
                    var values = _values(row);
                    for (int i = 0; i < _columns.Length; i++)
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = "@" + _columns[i];
                        // A null value, such as a missing location, is sent as DBNull.
                        parameter.Value = values[i] ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 提交成功后清除已写入的待插入行
        /// </summary>
        internal void Submitted()
        {
            _pending.Clear();
            // Drops the cache so the rows just written appear in the next enumeration.
            _rows = null;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The first enumeration loads the whole table, ordered by the time column, into
            // memory. Later enumerations reuse that list until a submit clears it.
            if (_rows == null)
            {
                var rows = new List<T>();
                using (var command = _connection.CreateCommand())
                {
                    command.CommandText = string.Format("SELECT {0} FROM {1} ORDER BY {2}", string.Join(", ", _columns), _name, _orderBy);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            rows.Add(_read(reader));
                    }
                }
                _rows = rows;
            }
            return _rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
