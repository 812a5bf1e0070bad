/*
 * ToPlotValue maps a DateTime to fractional days since DateTime.MinValue, so noon on any day ends
 * in .5. ZeroMe resets every element to default(T).
 */
using System;

namespace LidarWare.Tools
{
    public static class Helper
    {
        /// <summary>
        /// 时间在图上的 x 值：自公元元年起的天数
        /// </summary>
        public static double ToPlotValue(DateTime time)
        {
            return (double)time.Ticks / TimeSpan.TicksPerDay;
        }

        /// <summary>
        /// 把数组的每个元素置为默认值
        /// </summary>
        public static void ZeroMe<T>(T[] array)
        {
            Array.Clear(array, 0, array.Length);
        }
    }
}
