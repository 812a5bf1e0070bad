/*
 * Holds one loaded set of binary wind profiles with its device, time range and averaging settings.
 * It also saves raw profiles to a new data file. BeginSaveRawData must come first; SaveRawData and
 * SaveBasicInfo only queue rows. EndSaveRawData writes everything in one transaction and closes
 * the file.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using Wind.Data;
using WindCache.DataFile;

namespace WindDataLoader
{
    /// <summary>
    /// 一次加载的风廓线数据，以及其原始数据文件（.wdf）的保存
    /// </summary>
    public class WindAnalystProject
    {
        /// <summary>
        /// Both stay null outside a save, and Save methods called then fail on the null file.
        /// </summary>
        private SqlCeConnection _connection;
        private WindCacheDataFile _dataFile;

        public WindAnalystProject()
        {
            WindDatas = new List<WindDataBin>();
        }

        public DataSourceType SourceType { get; set; }
        public string DevName { get; set; }
        public string DevID { get; set; }
        public string DataRoot { get; set; }
        public string RawDataFileName { get; set; }
        public DateTime DataBeginTime { get; set; }
        public DateTime DataEndTime { get; set; }
        public AverageType AverageType { get; set; }
        public List<WindDataBin> WindDatas { get; private set; }

        /// <summary>
        /// 新建原始数据文件，已有的同名文件被替换
        /// </summary>
        public void BeginSaveRawData()
        {
            // The file path is DataRoot joined with RawDataFileName; deleting first makes
            // CreateDatabase run on an empty file.
            string fileName = Path.Combine(DataRoot, RawDataFileName);
            if (File.Exists(fileName))
                File.Delete(fileName);

            SqlCeConnectionStringBuilder builder = new SqlCeConnectionStringBuilder();
            // Both size limits are set to 1024 in the connection string.
            builder.TempFileMaxSize = 1024;
            builder.MaxDatabaseSize = 1024;
            builder.DataSource = fileName;
            _connection = new SqlCeConnection(builder.ConnectionString);
            // The connection is closed here, so the data file opens it and later closes it in
            // Dispose.
            _dataFile = new WindCacheDataFile(_connection);
            _dataFile.CreateDatabase();
        }

        public void SaveRawData(WindDataBin data)
        {
            _dataFile.Wind_Data.InsertOnSubmit(new Wind_Data()
            {
                Acq_time = data.AcquiredTime,
                Data = data.Data,
                Door_length = data.NumberOfDoors,
                Longitude = data.Location == null ? (float?)null : data.Location.Longitude,
                Latitude = data.Location == null ? (float?)null : data.Location.Latitude,
                Altitude = data.Location == null ? (float?)null : data.Location.Altitude,
                Heading = data.Heading,
                Pitch = data.Pitch
            });
        }

        /// <summary>
        /// Average_type is always written as Raw (-1), whatever the AverageType property holds.
        /// </summary>
        public void SaveBasicInfo(DateTime begin, DateTime end, int count)
        {
            _dataFile.Basic_Info.InsertOnSubmit(new Basic_Info()
            {
                Average_type = (int)AverageType.Raw,
                Data_count = count,
                Start_time = begin,
                End_time = end
            });
        }

        /// <summary>
        /// 写入并关闭原始数据文件；文件已关闭时什么也不做
        /// </summary>
        public void EndSaveRawData()
        {
            // Makes a second call, or a call without BeginSaveRawData, do nothing.
            if (_dataFile == null)
                return;
            try
            {
                _dataFile.SubmitChanges();
            }
            finally
            {
                _dataFile.Dispose();
                _connection.Dispose();
                _dataFile = null;
                _connection = null;
            }
        }
    }
}
