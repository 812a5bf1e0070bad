/*
 * A read-only DataGrid with one row per range gate of every wind profile in Project.
 * ForceReloadData unpacks each profile's bytes into anonymous rows, and their property names
 * become the generated column headers. The begin and end methods disable the view and show a wait
 * cursor while data loads.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Wind.Data;
using WindDataLoader;

namespace WindUI.Common
{
    /// <summary>
    /// 风数据视图：项目中每条风廓线各距离门的数据
    /// </summary>
    public class WindDataView : UserControl
    {
        private readonly DataGrid _grid = new DataGrid() { IsReadOnly = true, AutoGenerateColumns = true };

        public WindDataView()
        {
            Content = _grid;
        }

        public WindAnalystProject Project { get; set; }

        public void OnLoadingCaculatedDataBegin()
        {
            IsEnabled = false;
            Cursor = Cursors.Wait;
        }

        public void OnLoadingCaculatedDataEnd()
        {
            Cursor = null;
            IsEnabled = true;
        }

        public void ForceReloadData()
        {
            // Project must be set first. ToList builds the rows once, so later project changes
            // appear only after another reload.
            _grid.ItemsSource = (from bin in Project.WindDatas
                                 from raw in bin.Data.ToWindRawDataArray()
                                 select new { 时间 = bin.AcquiredTime, 高度 = raw.Range, 风速 = raw.WindSpeed, 风向 = raw.WindDirection, 垂直风速 = raw.VerticalAirFlow, 信噪比 = raw.WindSNR }).ToList();
        }
    }
}
