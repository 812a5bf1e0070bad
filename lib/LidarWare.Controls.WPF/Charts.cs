/*
 * Small WPF chart pieces: a heat-map column that pairs point positions with values, and a slider
 * that raises CursorValueChanged with the new value each time its value changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LidarWare.Controls.WPF
{
    /// <summary>
    /// 热图的一列：各点的位置与值
    /// </summary>
    public class GridColumn<T>
    {
        /// <summary>
        /// Nothing here checks that Points and Values have the same length.
        /// </summary>
        public Point[] Points { get; set; }
        public T[] Values { get; set; }
    }

    public class CursorValueChangedEventArgs : EventArgs
    {
        public CursorValueChangedEventArgs(double value)
        {
            Value = value;
        }

        public double Value { get; private set; }
    }

    /// <summary>
    /// 时间轴上的游标，移动时给出游标的值
    /// </summary>
    public class VerticalCursor : Slider
    {
        public event EventHandler<CursorValueChangedEventArgs> CursorValueChanged;

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            // Copying the delegate before the null check stops a handler removed on another thread
            // between the check and the call from causing a null call.
            var handler = CursorValueChanged;
            if (handler != null)
                handler(this, new CursorValueChangedEventArgs(newValue));
        }
    }

    /// <summary>
    /// 带标题的选项卡控件
    /// </summary>
    public class TitledTabControl : TabControl
    {
    }
}
