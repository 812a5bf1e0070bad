/*
 * Two row types for the data file. The first holds one wind profile with its acquisition time,
 * packed byte data, door length and optional position. The second is the file's summary of
 * averaging type, row count and time span.
 */
using System;

namespace WindCache.DataFile
{
    /// <summary>
    /// 数据文件中的一条风廓线
    /// </summary>
    public class Wind_Data
    {
        public DateTime Acq_time { get; set; }
        public byte[] Data { get; set; }
        public int Door_length { get; set; }
        public float? Longitude { get; set; }
        public float? Latitude { get; set; }
        public float? Altitude { get; set; }
        public float Heading { get; set; }
        public float Pitch { get; set; }
    }

    /// <summary>
    /// 数据文件的基本信息；Average_type 为 -1 时文件保存的是原始数据
    /// </summary>
    public class Basic_Info
    {
        public int Average_type { get; set; }
        public int Data_count { get; set; }
        public DateTime Start_time { get; set; }
        public DateTime End_time { get; set; }
    }
}
