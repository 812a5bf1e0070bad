/*
 * Hosts the menu entries that open the loading and download dialogs, shows the loaded project, and
 * serves as the IWindDataPresenter that receives plotted wind data. Load dialogs that return a
 * project pass it to LoadProject, which reloads the wind view and fills the project summary.
 * Presenter calls come in the order BeginLoadingData, AddDataToPlot for each record, then
 * EndLoadingData. Points build up in _windGraphDataSource; at the end, the vertical cursor's range
 * is fitted to their times and the profile is rebuilt. Moving the cursor picks the first time
 * after it and lists that time's points by height in _windProfileDataSource.
 */
using LidarWare.Controls.WPF;
using LidarWare.Tools;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindCache.DataFile;
using WindDataLoader;

namespace WindDataVisual
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, IWindDataPresenter
    {
        /// <summary>
        /// Keeps its previous text if the project's average type matches none of the cases in
        /// LoadProject.
        /// </summary>
        string _averageTypeText;


        /// <summary>
        /// Start of the current real-time averaging window, taken from the first bin
        /// ProgressAvgData adds to an empty window.
        /// </summary>
        DateTime _avg1stTime;
        public MainWindow()
        {
            InitializeComponent();

            // Vertical airflow is drawn with vertical speed on the x axis and height on the y
            // axis.
            _dsVerticalAirFlow.SetXYMapping(wd => new Point(wd.VerticalWindSpeed, wd.Height));
            _dgWindGraph.ItemsSource = _windGraphDataSource;
            _dgWindProfile.ItemsSource = _windProfileDataSource;
            this._productTileControl.ProductName = "风廓线激光雷达";
            _productTileControl.CompanyName = "VELNONIA";
            this.Closing += MainWindow_Closing;
        }
        private void _mitLoadFromDev_Click(object sender, RoutedEventArgs e)
        {
            var d = new LoadDevDataDialog();
            d.Owner = this;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Each load dialog follows the same pattern: only a true result replaces the current
            // project and loads it.
            if (d.ShowDialog() == true)
            {
                _currentProject = d.Project;
                LoadProject(_currentProject);
            }
        }

        private void _mitLoadDataFile_Click(object sender, RoutedEventArgs e)
        {
            var d = new LoadDataFileDialog();
            d.Owner = this;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (d.ShowDialog() == true)
            {
                _currentProject = d.Project;
                LoadProject(_currentProject);
            }
        }

        private void _mitLoadFromCloud_Click(object sender, RoutedEventArgs e)
        {
            var d = new LoadCloudDataDialog();
            d.Owner = this;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (d.ShowDialog() == true)
            {
                _currentProject = d.Project;
                LoadProject(_currentProject);
            }
        }



        /// <summary>
        /// Shows a loading mask over grid row 2 and starts a thread. All of that thread's work is
        /// marshalled back with Dispatcher.Invoke, so the reload itself runs on the UI thread.
        /// </summary>
        private void LoadProject(WindAnalystProject project)
        {
            var mask = new SystemLoadingControl();

            mask.SetValue(Grid.RowProperty, 2);
            layout.Children.Add(mask);
            mask.Processing();
            // Blocks the calling UI thread for one second before the worker starts.
            Thread.Sleep(1000);
            //加载线程

            var th = new System.Threading.Thread(new ThreadStart(() =>
            {
                try
                {
                    // An exception inside Invoke is rethrown on the worker thread and caught
                    // below, where the mask is removed and the message is shown.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // Reads _currentProject, which every caller sets to the same project just
                        // before the call.
                        _dvWind.Project = _currentProject;
                        _dvWind.OnLoadingCaculatedDataBegin();

                        _dvWind.ForceReloadData();
                        _dvWind.OnLoadingCaculatedDataEnd();

                        if (project.AverageType == AverageType.Average5Minute)
                            _averageTypeText = "5分钟 均值";
                        if (project.AverageType == AverageType.Average10Minute)
                            _averageTypeText = "10分钟 均值";
                        if (project.AverageType == AverageType.Average15Minute)
                            _averageTypeText = "15分钟 均值";
                        if (project.AverageType == AverageType.Average1Hour)
                            _averageTypeText = "1小时 均值";
                        if (project.AverageType == AverageType.Average30Minute)
                            _averageTypeText = "30分钟 均值";
                        if (project.AverageType == AverageType.Raw)
                            _averageTypeText = "实时(原始)风数据";
                        _gridProject.Visibility = System.Windows.Visibility.Visible;
                        // Data-file projects show the file name, and every other source shows the
                        // device name; both show the time span and the record count.
                        if (project.SourceType == Wind.Data.DataSourceType.DataFile)
                        {

                            _txbProjectNameTitle.Text = "数据文件";
                            _txbProjectName.Text = project.RawDataFileName;
                            _txbProjectTime.Text = string.Format("{0} 至 {1}", project.DataBeginTime.ToString("yyyy-MM-dd HH:mm:ss"), project.DataEndTime.ToString("yyyy-MM-dd HH:mm:ss"));
                            _txbProjectType.Text = _averageTypeText;
                            _txbProjectDesc.Text = string.Format(">> 更新了{0}条风廓线数据", project.WindDatas.Count);
                        }
                        else
                        {

                            _txbProjectNameTitle.Text = "设备编号";
                            _txbProjectName.Text = project.DevName;
                            _txbProjectTime.Text = string.Format("{0} 至 {1}", project.DataBeginTime.ToString("yyyy-MM-dd HH:mm:ss"), project.DataEndTime.ToString("yyyy-MM-dd HH:mm:ss"));
                            _txbProjectType.Text = _averageTypeText;
                            _txbProjectDesc.Text = string.Format(">> 更新了{0}条风廓线数据", project.WindDatas.Count);
                        }
                        mask.Done();
                    }));
                }
                catch (Exception exp)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        mask.Done();
                        MessageBox.Show(string.Format("Load project throw excetion: {0} \r\n{1}", exp.Message, exp.StackTrace), "加载文件失败");
                    }));
                }

            }));
            th.Start();
        }

        ObservableCollection<Wind.Data.WindRawData> _dsWindSpeedDirection = new ObservableCollection<Wind.Data.WindRawData>();
        ObservableDataSource<PointWindData> _dsVerticalAirFlow = new ObservableDataSource<PointWindData>();

        /// <summary>
        /// _windGraphDataSource holds every plotted point; _windProfileDataSource holds only the
        /// points of the one acquisition time picked by the cursor.
        /// </summary>
        ObservableCollection<PointWindData> _windGraphDataSource = new ObservableCollection<PointWindData>();
        ObservableCollection<PointWindData> _windProfileDataSource = new ObservableCollection<PointWindData>();

        /// <summary>
        /// Scans points in insertion order for the first one whose plot time is later than the
        /// cursor, then shows every point with exactly that time, sorted by height. With records at
        /// plot times 10 and 20 and the cursor at 15, the time-20 points are shown. With the cursor
        /// past every point, the profile stays empty.
        /// </summary>
        private void VerticalCursor_ValueChanged(object sender, CursorValueChangedEventArgs e)
        {
            this._windProfileDataSource.Clear();
            double time = double.NaN;
            for (int i = 0; i < _windGraphDataSource.Count; i++)
            {
                if (Helper.ToPlotValue(_windGraphDataSource[i].AcquiredAt) > e.Value)
                {
                    time = Helper.ToPlotValue(_windGraphDataSource[i].AcquiredAt);
                    break;
                }
            }
            if (double.IsNaN(time)) return;
            var datas = from d in _windGraphDataSource
                        where Helper.ToPlotValue(d.AcquiredAt) == time
                        orderby d.Height
                        select d;
            foreach (var d in datas)
                this._windProfileDataSource.Add(d);
        }


        RoutedUICommand _startAcquisition = new RoutedUICommand();
        [Category("Commands")]
        public RoutedUICommand StartAcquisition
        {
            get { return _startAcquisition; }
        }
        RoutedUICommand _stopAcquisition = new RoutedUICommand();
        [Category("Commands")]
        public RoutedUICommand StopAcquisition
        {
            get { return _stopAcquisition; }
        }

        /// <summary>
        /// _rtAvgInterval is in minutes and is compared with TotalMinutes in ProgressAvgData;
        /// _avgDataCount counts the bins in the current window.
        /// </summary>
        WindDataAvgGennerator _rtAvgGennerator = new WindDataAvgGennerator();
        double _rtAvgInterval = 5d;
        int _avgDataCount = 0;
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
        }



        /// <summary>
        /// Starts as Realtime, so the first request for any other type counts as a change in
        /// SetAverageDataType.
        /// </summary>
        PresenterType _loaderType = PresenterType.Realtime;


        WindAnalystProject _currentProject = null;
        private void _btnDownLoad_Click(object sender, RoutedEventArgs e)
        {
            var d = new DownLoadDialog();
            d.Owner = this;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            d.ShowDialog();
        }

        private void _btnDownLoadMultiCSV_Click(object sender, RoutedEventArgs e)
        {
            var d = new DownloadCSVDialog();
            d.Owner = this;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            d.ShowDialog();
        }

        private void _btnDownLoadCSV_Click(object sender, RoutedEventArgs e)
        {
            var d = new DownloadCSVInOneFileDialog();
            d.Owner = this;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            d.ShowDialog();
        }

        private void _btnCloudDownLoad_Click(object sender, RoutedEventArgs e)
        {
            var d = new CloudDownLoadDialog();
            d.Owner = this;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            d.ShowDialog();
        }

        private void _btnCloudDownLoadMultiCSV_Click(object sender, RoutedEventArgs e)
        {
            var d = new CloudDownloadCSVDialog();
            d.Owner = this;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            d.ShowDialog();
        }

        private void _btnCloudDownLoadCSV_Click(object sender, RoutedEventArgs e)
        {
            var d = new CloudDownloadCSVInOneFileDialog();
            d.Owner = this;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            d.ShowDialog();
        }

        private void _btnLoadFileCSV_Click(object sender, RoutedEventArgs e)
        {
            var d = new LoadDataFileCSVDialog();
            d.Owner = this;
            // The dialog plots through this window's presenter methods, so this must be assigned
            // before the dialog is shown.
            d.DataPresenter = this;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            d.ShowDialog();
        }

        #region IWindDataPresenter 成员

        /// <summary>
        /// Groups incoming bins into windows. When a bin arrives more than _rtAvgInterval minutes
        /// after the window's first bin, the window is averaged under its start time, plotted and
        /// cleared, and this bin then opens the next window. With a first bin at minute 0, bins at
        /// minutes 3 and 5 join it (5 is not greater than 5), and a bin at minute 6 triggers the
        /// average.
        /// </summary>
        private void ProgressAvgData(Wind.Data.WindDataBin dt)
        {
            if (_avgDataCount != 0 && (dt.AcquiredTime - _avg1stTime).TotalMinutes > _rtAvgInterval)
            {
                //add the avg data;
                var avgdatas = _rtAvgGennerator.Generate(_avg1stTime);
                AddDataToPlot(avgdatas);
                _avgDataCount = 0;
                _rtAvgGennerator.ClearToCaculating();
            }
            if (_avgDataCount == 0)
                _avg1stTime = dt.AcquiredTime;
            _rtAvgGennerator.Add(dt);
            _avgDataCount++;
        }
        /// <summary>
        /// Acts only on a change of type: switching to Realtime clears the averaging generator,
        /// while the other types only update the stored type.
        /// </summary>
        public void SetAverageDataType(PresenterType presenterType)
        {
            if (_loaderType != presenterType)
            {
                switch (presenterType)
                {
                    case PresenterType.FromFile:
                        break;
                    case PresenterType.OnlineHistoric:
                        break;
                    case PresenterType.Realtime:
                        _rtAvgGennerator.ClearToCaculating();
                        break;
                }
                _loaderType = presenterType;
            }
        }

        public void BeginLoadingData()
        {
            // Only the point collection is reset; the profile is rebuilt from it in
            // EndLoadingData.
            _windGraphDataSource.Clear();
        }
        public void AddDataToPlot(PointWindData[] datas)
        {
            AddWindDataToHeatmap(datas);
            AddVerticalWindDataToHeatmap(datas);
            AddWindDataToMarkerChart(datas);
        }
        /// <summary>
        /// Turns one record into one point per range gate, all stamped with the record's
        /// acquisition time.
        /// </summary>
        public void AddDataToPlot(Wind.Data.WindData wdData)
        {
            var datas = wdData.Datas.Select(wd => new PointWindData()
            {
                AcquiredAt = wdData.AcquiredTime,
                Height = wd.Range,
                WindDirection = wd.WindDirection,
                WindSpeed = wd.WindSpeed,
                VerticalWindSpeed = wd.VerticalAirFlow
            }).ToArray();
            AddDataToPlot(datas);
        }

        public void EndLoadingData()
        {
            // Rebuilds the profile at the cursor's current position so that it reflects the newly
            // loaded points.
            VerticalCursor_ValueChanged(_verticalCursor, new CursorValueChangedEventArgs(_verticalCursor.Value));
            if (_windGraphDataSource.Count == 0) return;
            // The minimum sits one second before the earliest point, so the earliest time is still
            // strictly greater than the cursor's lowest value, as VerticalCursor_ValueChanged
            // requires.
            _verticalCursor.Minimum = Helper.ToPlotValue(_windGraphDataSource.Min(d => d.AcquiredAt).AddSeconds(-1));
            _verticalCursor.Maximum = Helper.ToPlotValue(_windGraphDataSource.Max(d => d.AcquiredAt));
        }

        #endregion
        /// <summary>
        /// Builds a grid column holding wind speed at each point's plot time and height.
        /// </summary>
        private void AddWindDataToHeatmap(PointWindData[] datas)
        {
            var grid = new GridColumn<double>();
            grid.Points = new Point[datas.Length];
            grid.Values = new double[datas.Length];
            for (int i = 0; i < datas.Length; i++)
            {
                grid.Values[i] = datas[i].WindSpeed;
                grid.Points[i] = new Point(Helper.ToPlotValue(datas[i].AcquiredAt), datas[i].Height);
            }
        }
        private void AddVerticalWindDataToHeatmap(PointWindData[] datas)
        {
            var grid = new GridColumn<double>();
            grid.Points = new Point[datas.Length];
            grid.Values = new double[datas.Length];
            for (int i = 0; i < datas.Length; i++)
            {
                grid.Values[i] = datas[i].VerticalWindSpeed;
                grid.Points[i] = new Point(Helper.ToPlotValue(datas[i].AcquiredAt), datas[i].Height);
            }
        }
        /// <summary>
        /// Appends in the given order, which is the order VerticalCursor_ValueChanged scans.
        /// </summary>
        private void AddWindDataToMarkerChart(PointWindData[] datas)
        {
            for (int i = 0; i < datas.Length; i++)
                _windGraphDataSource.Add(datas[i]);
        }

        private void _mitHelp_Click(object sender, RoutedEventArgs e)
        {

        }
    }

    /// <summary>
    /// One measurement at one height and time, the unit shared by the marker chart and the profile.
    /// </summary>
    public class PointWindData
    {
        public DateTime AcquiredAt { get; set; }
        public float Height { get; set; }
        public float WindSpeed { get; set; }
        public float WindDirection { get; set; }
        public float VerticalWindSpeed { get; set; }
        public float WindSNR { get; set; }

        public float AbsoluteVerticalWindSpeed { get { return Math.Abs(this.VerticalWindSpeed); } }

        /// <summary>
        /// Positive vertical speed maps to 0; zero or negative maps to 180.
        /// </summary>
        public double VerticalWindDirection
        {
            get
            {
                return this.VerticalWindSpeed > 0 ? 0 : 180;
            }
        }
    }
    public static class PointWindDataHelper
    {
        /// <summary>
        /// Copies each gate's values into a point, but AcquiredAt is left at its default, so
        /// callers must set the time themselves.
        /// </summary>
        public static PointWindData[] ToPointWindData(this Wind.Data.WindRawData[] rawDatas)
        {
            var pwd = new PointWindData[rawDatas.Length];
            for(int i = 0; i<rawDatas.Length;i++)
            {
                pwd[i] = new PointWindData()
                {
                    Height = rawDatas[i].Range,
                    VerticalWindSpeed = rawDatas[i].VerticalAirFlow,
                    WindDirection = rawDatas[i].WindDirection,
                    WindSpeed = rawDatas[i].WindSpeed,
                    WindSNR = rawDatas[i].WindSNR
                };
            }
            return pwd;
        }
    }
}
