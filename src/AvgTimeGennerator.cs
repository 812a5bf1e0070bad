/*
 * Produces the end times of consecutive averaging windows aligned to whole multiples of the window
 * length counted from midnight. Current computes the end of the window numbered by _count without
 * changing state; each read of Next advances the count by one first. Changing StartTime or AvgType
 * does not reset the count.
 */
using System;
using WindCache.DataFile;

namespace WindDataVisual
{
    /// <summary>
    /// 平均时段生成：时段的结束时刻是平均时长（从零点算起）的整数倍；原始数据每个时段 1 秒
    /// </summary>
    public class AvgTimeGennerator
    {
        /// <summary>
        /// Windows advanced past the first; starts at 0.
        /// </summary>
        private int _count;

        public AverageType AvgType { get; set; }

        public DateTime StartTime { get; set; }

        /// <summary>
        /// 当前时段的结束时刻，第一个时段结束于 StartTime 之后的第一个整数倍
        /// </summary>
        public DateTime Current
        {
            get
            {
                // Raw (-1) and IgnoreSignal (0) are clamped to a 1-second window.
                long window = TimeSpan.TicksPerSecond * Math.Max((int)AvgType, 1);
                // Next multiple strictly after the start time. For Average5Minute at 10:07:30:
                // 36450 s / 300 = 121, +1 = 122, ×300 = 36600 s, which is 10:10:00. A start of
                // exactly 10:10:00 gives 10:15:00.
                long first = (StartTime.TimeOfDay.Ticks / window + 1) * window;
                // Adds whole windows to the first end; ticks beyond one day carry into the next
                // date.
                return StartTime.Date.AddTicks(first + _count * window);
            }
        }

        /// <summary>
        /// 移到下一个时段，返回它的结束时刻
        /// </summary>
        public DateTime Next
        {
            get
            {
                _count++;
                return Current;
            }
        }
    }
}
