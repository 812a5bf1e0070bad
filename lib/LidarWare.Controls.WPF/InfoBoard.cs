/*
 * A wrapping text block shows the message, and its colour follows State: Error shows red, Success
 * green, and Running the system control text colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LidarWare.Controls.WPF
{
    public enum InfoBoardState
    {
        Running,
        Success,
        Error
    }

    /// <summary>
    /// 信息栏：按状态着色的提示信息
    /// </summary>
    public class InfoBoard : UserControl
    {
        private readonly TextBlock _txtInfo = new TextBlock() { TextWrapping = TextWrapping.Wrap };
        private InfoBoardState _state;

        public InfoBoard()
        {
            Content = _txtInfo;
        }

        public InfoBoardState State
        {
            get { return _state; }
            set
            {
                // The field starts as Running, the first enum member, but the text block keeps its
                // default foreground until State is first assigned.
                _state = value;
                _txtInfo.Foreground = value == InfoBoardState.Error ? Brushes.Red
                    : value == InfoBoardState.Success ? Brushes.Green : SystemColors.ControlTextBrush;
            }
        }

        public string Infomation
        {
            get { return _txtInfo.Text; }
            set { _txtInfo.Text = value; }
        }
    }
}
