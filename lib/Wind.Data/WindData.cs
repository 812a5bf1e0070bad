/*
 * Defines the shapes of a wind profile: one time with decoded per-door records, or one time with
 * door count, heading, pitch and packed door bytes, plus a location and the source kinds.
 * WindDataBin is the form that gets saved to data files.
 */
using System;

namespace Wind.Data
{
    /// <summary>
    /// 一条风廓线
    /// </summary>
    public class WindData
    {
        public DateTime AcquiredTime { get; set; }
        public WindRawData[] Datas { get; set; }
        public GeoLocation Location { get; set; }
    }

    /// <summary>
    /// 一条风廓线，各距离门数据以二进制保存（见 WindDataHelper）
    /// </summary>
    public class WindDataBin
    {
        public DateTime AcquiredTime { get; set; }
        /// <summary>
        /// Count of range-door records packed into Data.
        /// </summary>
        public int NumberOfDoors { get; set; }
        /// <summary>
        /// May be null; SaveRawData then writes null longitude, latitude and altitude.
        /// </summary>
        public GeoLocation Location { get; set; }
        public float Heading { get; set; }
        public float Pitch { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Read-only location once constructed, since its setters are private.
    /// </summary>
    public class GeoLocation
    {
        public GeoLocation(float longitude, float latitude, float altitude)
        {
            Longitude = longitude;
            Latitude = latitude;
            Altitude = altitude;
        }

        public float Longitude { get; private set; }
        public float Latitude { get; private set; }
        public float Altitude { get; private set; }
    }

    /// <summary>
    /// Where loaded data comes from: a data file, a device or the cloud.
    /// </summary>
    public enum DataSourceType
    {
        DataFile,
        Device,
        CloudData
    }
}
