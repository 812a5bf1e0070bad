/*
 * Each value of the averaging enum is its window length in seconds, so casting to int gives the
 * seconds directly. For example, Average5Minute is 300. Raw (-1) and IgnoreSignal (0) are not
 * lengths, and AvgTimeGennerator treats both as 1-second windows.
 */
namespace WindCache.DataFile
{
    /// <summary>
    /// 平均类型：值为平均时长（秒），-1 为原始数据（不平均）
    /// </summary>
    public enum AverageType
    {
        Raw = -1,

        /// <summary>
        /// 忽略信号：按原样加载保存的数据，不平均
        /// </summary>
        IgnoreSignal = 0,

        Average1Second = 1,
        Average5Second = 5,
        Average10Second = 10,
        Average1Minute = 60,
        Average2Minute = 120,
        Average5Minute = 300,
        Average10Minute = 600,
        Average15Minute = 900,
        Average30Minute = 1800,
        Average1Hour = 3600
    }
}
