/*
 * A half-transparent white overlay with a message and an indeterminate progress bar. It starts
 * collapsed and Processing shows it. Done hides it and removes it from its parent panel, so a
 * later Processing call no longer shows it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LidarWare.Controls.WPF
{
    /// <summary>
    /// 加载遮罩：盖住所在的行，直到加载完成
    /// </summary>
    public class SystemLoadingControl : UserControl
    {
        public SystemLoadingControl()
        {
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF));
            Visibility = Visibility.Collapsed;
            var panel = new StackPanel() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock() { Text = "正在加载数据 ...", HorizontalAlignment = HorizontalAlignment.Center });
            panel.Children.Add(new ProgressBar() { IsIndeterminate = true, Width = 200, Height = 12, Margin = new Thickness(0, 4, 0, 0) });
            Content = panel;
        }

        public void Processing()
        {
            Visibility = Visibility.Visible;
        }

        public void Done()
        {
            Visibility = Visibility.Collapsed;
            // If the parent is not a Panel, such as a ContentControl, the control is only
            // collapsed.
            var panel = Parent as Panel;
            if (panel != null)
                panel.Children.Remove(this);
        }
    }
}
