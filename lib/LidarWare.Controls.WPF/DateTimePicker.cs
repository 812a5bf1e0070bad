/*
 * Combines a WPF DatePicker with a text box for the time of day and exposes both as one nullable
 * DateTime. The time box is docked right and added first, so the date picker, added last, fills
 * the remaining width.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LidarWare.Controls.WPF
{
    /// <summary>
    /// 日期时间选择：日期与时刻（HH:mm:ss）
    /// </summary>
    public class DateTimePicker : UserControl
    {
        private readonly DatePicker _datePicker = new DatePicker();
        private readonly TextBox _txtTime = new TextBox() { Text = "00:00:00", Width = 64, Margin = new Thickness(4, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };

        public DateTimePicker()
        {
            var panel = new DockPanel();
            DockPanel.SetDock(_txtTime, Dock.Right);
            panel.Children.Add(_txtTime);
            panel.Children.Add(_datePicker);
            Content = panel;
        }

        /// <summary>
        /// 选择的日期和时刻；未选日期时为 null，时刻无效时取 0 点
        /// </summary>
        public DateTime? SelectedDateTime
        {
            get
            {
                if (!_datePicker.SelectedDate.HasValue)
                    return null;
                TimeSpan time;
                // Text that does not parse, a negative span, or a span of a whole day or more all
                // fall back to midnight; for example "1.02:00:00" parses as one day and two hours
                // and so becomes zero.
                if (!TimeSpan.TryParse(_txtTime.Text, out time) || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
                    time = TimeSpan.Zero;
                // Date drops any time part the picker carries, so only the text box supplies the
                // time; a selected day plus "08:30:00" gives 08:30 on that day.
                return _datePicker.SelectedDate.Value.Date + time;
            }
        }
    }
}
