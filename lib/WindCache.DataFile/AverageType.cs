namespace WindCache.DataFile
{
    /// <summary>
    /// 平均类型：值为平均时长（秒），-1 为原始数据（不平均）
    /// </summary>
    public enum AverageType
    {
        Raw = -1,
        AverageRaw = Raw,
        NoAverage = Raw,
        Original = Raw,
        Realtime = Raw,
        原始数据 = Raw,

        /// <summary>
        /// 忽略信号：按原样加载保存的数据，不平均
        /// </summary>
        IgnoreSignal = 0,

        Second = 1,

        FiveSeconds = 5,

        TenSec = 10,
        TenSeconds = TenSec,
        Average10s = TenSec,

        OneMin = 60,
        Minute = OneMin,

        Average2m = 120,

        Average5Minute = 300,
        Average5m = Average5Minute,
        FiveMin = Average5Minute,
        AvgIn5Min = Average5Minute,
        Min5 = Average5Minute,
        MIN_5 = Average5Minute,
        Type5Min = Average5Minute,

        Average10Minute = 600,
        Average10m = Average10Minute,
        TenMin = Average10Minute,
        TenMinutes = Average10Minute,
        AvgIn10Min = Average10Minute,
        Min10 = Average10Minute,
        MIN_10 = Average10Minute,
        Type10Min = Average10Minute,

        Average15Minute = 900,
        AvgIn15Min = Average15Minute,
        Min15 = Average15Minute,
        MIN_15 = Average15Minute,
        Type15Min = Average15Minute,

        Average30Minute = 1800,
        AvgIn30Min = Average30Minute,
        Min30 = Average30Minute,
        MIN_30 = Average30Minute,
        Type30Min = Average30Minute,

        Average1Hour = 3600,
        Hour = Average1Hour,
        AvgIn1Hour = Average1Hour,
        Hr1 = Average1Hour,
        MIN_60 = Average1Hour,
        TypeHourly = Average1Hour
    }
}
