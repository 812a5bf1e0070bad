/*
 * Dialog that downloads a device's wind records over a time range and writes them as CSV files,
 * one per record or one per averaging interval. The click handler validates the input, disables
 * the controls and starts a worker thread running Backgroud, passing its parameters in an object
 * array. The worker connects through WND3000Proxy and streams records. In averaged mode it first
 * stores them in a temporary SQL CE cache, then queries the cache once per interval to build
 * averages. All UI feedback from the worker goes through Dispatcher.BeginInvoke helpers, and the
 * same button both starts and stops a run through _stopSig.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Wind.Data;
using WindCache.DataFile;
using WND3000.Client;
using WNDDAU.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Windows.Media.Animation;

namespace WindDataVisual
{
    public partial class DownloadCSVDialog : System.Windows.Window
    {
        /// <summary>
        /// Set on the UI thread when a run starts and cleared by the worker at the end; while it is
        /// true, a click means stop instead of start.
        /// </summary>
        bool _isRunning = false;
        /// <summary>
        /// Volatile so the worker thread sees a stop request made on the UI thread; both record
        /// loops and the averaging loop check it before each step.
        /// </summary>
        volatile bool _stopSig = false;
        WND3000Proxy _client = null;
        public DownloadCSVDialog()
        {
            InitializeComponent();
        }

        private void _btnSeleteFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this._txtFolderName.Text = dlg.SelectedPath;
            }
        }

        private void _btnDownLoad_Click(object sender, RoutedEventArgs e)
        {
            // A click during a run only raises the stop flag; the worker finishes its current
            // record, disconnects and restores the controls.
            if (_isRunning == true) { _stopSig = true; return; }
            if (string.IsNullOrEmpty(_txtDevName.Text))
            {
                MessageBox.Show("请填写设备编号。");
                return;
            }
            if (_startTimePicker.SelectedDateTime == null || this._endTimePicker.SelectedDateTime == null)
            {
                MessageBox.Show("请选择起止时间。");
                return;
            }
            if (_startTimePicker.SelectedDateTime.Value >= this._endTimePicker.SelectedDateTime.Value)
            {
                MessageBox.Show("起始时间必须小于截止时间，请重新选择。");
                return;
            }
            if (string.IsNullOrEmpty(_txtFolderName.Text))
            {
                MessageBox.Show("请选择文件目录。");
                return;
            }
            _stopSig = false;
            this.SetControlRunning();
            _isRunning = true;
            // Values are copied out of the controls here because the worker thread cannot read WPF
            // controls.
            DateTime dtFrom = this._startTimePicker.SelectedDateTime.Value;
            DateTime dtTo = this._endTimePicker.SelectedDateTime.Value;
            string folderName = _txtFolderName.Text;
            string strComment = _txtComment.Text;
            string strDevName = _txtDevName.Text;
            AverageType avgType = GetAvgType();
            Thread thd = new Thread(new ParameterizedThreadStart(Backgroud));
            // The array order must match the indices Backgroud reads: 0 start, 1 end, 2 folder, 4
            // device, 5 average type.
            thd.Start(new object[] { dtFrom, dtTo, folderName, strComment, strDevName, avgType });
        }

        private void Backgroud(object param)
        {
            object[] args = (object[])param;
            DateTime dtFrom = (DateTime)args[0];
            DateTime dtTo = (DateTime)args[1];
            string folderName = (string)args[2];
            string strDevName = (string)args[4];
            AverageType avgType = (AverageType)args[5];

            // Total span in seconds is the denominator of every progress fraction; validation
            // ensures it is positive.
            double totalSeconds = (dtTo - dtFrom).TotalSeconds;
            _client = new WND3000Proxy();
            try
            {
                int count = 0;
                // A null result means the connection failed; that is reported and control goes on
                // to the finally block.
                WDLidarInfo lidarInfo = _client.Connect(strDevName, 34563);
                if (lidarInfo == null)
                {
                    AddInfo("[{0:t}] ------ 连接设备未成功，请检查网络！ ------", DateTime.Now);
                }
                else if (avgType == AverageType.Raw)
                {
                    AddInfo("[{0:t}] ------ 开始加载数据 ------", DateTime.Now);
                    // Placeholder line that UpdateLatestInfo overwrites with the running count,
                    // since it replaces the last list item.
                    AddInfo(">>> 下载 ... 0");
                    _client.BeginQueryWindData(dtFrom, dtTo);
                    while (!_stopSig)
                    {
                        WindDataBin bin = _client.ReadNextRealtimeWindData();
                        // A null bin ends the query results.
                        if (bin == null) break;

                        // Name is folder\device_yyyyMMddHHmmss.csv from the record's acquisition
                        // time; an existing file of that name is overwritten.
                        string fileName = string.Format("{0}\\{1}_{2}.{3}", folderName, strDevName, bin.AcquiredTime.ToString("yyyyMMddHHmmss"), "csv");
                        using (StreamWriter writer = new StreamWriter(fileName, false, Encoding.UTF8))
                        {
                            writer.WriteLine("高度(m),水平风向(°),水平风速(m/s),垂直风速(m/s),风信噪比");
                            WindRawData[] rawDatas = WindDataHelper.ToWindRawDataArray(bin.Data);
                            foreach (WindRawData raw in rawDatas)
                            {
                                writer.WriteLine(string.Format("{0},{1},{2},{3},{4}", raw.Range, raw.WindDirection, raw.WindSpeed, raw.VerticalAirFlow, raw.WindSNR));
                            }
                        }
                        count++;
                        // Raw mode uses the whole bar: a record acquired 3600 s into a 7200 s
                        // range gives 0.5, shown as 50.
                        UpdateProgress("下载数据", (bin.AcquiredTime - dtFrom).TotalSeconds / totalSeconds);
                        UpdateLatestInfo(">>> 下载原始数据 ... {0}", count);
                    }
                }
                else
                {
                    AddInfo(">>> 下载原始数据 ... 0");
                    _client.BeginQueryWindData(dtFrom, dtTo);
                    // Relative path, so the cache sits in the current directory; deleting a
                    // leftover file lets CreateDatabase start from an empty database.
                    string cacheFile = "wcdftemp";
                    SqlCeConnectionStringBuilder builder = new SqlCeConnectionStringBuilder();
                    builder.TempFileMaxSize = 1024;
                    builder.MaxDatabaseSize = 1024;
                    builder.DataSource = cacheFile;
                    if (File.Exists(cacheFile)) File.Delete(cacheFile);

                    using (SqlCeConnection conn = new SqlCeConnection(builder.ConnectionString))
                    using (WindCacheDataFile cache = new WindCacheDataFile(conn))
                    {
                        cache.CreateDatabase();
                        DateTime firstTime = default(DateTime);
                        while (!_stopSig)
                        {
                            WindDataBin bin = _client.ReadNextRealtimeWindData();
                            if (bin == null) break;
                            if (bin.Data != null)
                            {
                                Wind_Data row = new Wind_Data() { Acq_time = bin.AcquiredTime, Data = bin.Data };
                                cache.Wind_Data.InsertOnSubmit(row);
                                // Each row is submitted on its own, so records already read stay
                                // cached if a later read throws.
                                cache.SubmitChanges();
                                count++;
                                // Download fills the first half of the bar: 3600 s into a 7200 s
                                // range gives 3600 / 7200 / 2 = 0.25, shown as 25.
                                UpdateProgress("下载数据", (bin.AcquiredTime - dtFrom).TotalSeconds / totalSeconds / 2);
                                UpdateLatestInfo(">>> 下载原始数据 ... {0}", count);
                                // The first stored record's time becomes the start time of the
                                // averaging intervals.
                                if (count == 1) firstTime = bin.AcquiredTime;
                            }
                        }

                        AddInfo(">>> 生成析构数据 ... 0");
                        // Averaging runs only if the user did not stop and at least one record was
                        // stored.
                        if (!_stopSig && count != 0)
                        {
                            AvgTimeGennerator timeGen = new AvgTimeGennerator();
                            timeGen.AvgType = avgType;
                            timeGen.StartTime = firstTime;
                            // One tick before the first record, so the first window's strict lower
                            // bound still includes that record.
                            DateTime dtLast = firstTime.AddTicks(-1);
                            count = 0;
                            WindDataAvgGennerator avgGen = new WindDataAvgGennerator();
                            // Each dt is an interval end from the generator; records in (dtLast,
                            // dt] are averaged, so consecutive windows neither overlap nor skip
                            // rows.
                            for (DateTime dt = timeGen.Current; dt <= dtTo; dt = timeGen.Next)
                            {
                                if (_stopSig) break;
                                // Drops the previous interval's records before this window's
                                // records are added.
                                avgGen.ClearToCaculating();
                                var query = from w in cache.Wind_Data
                                            where w.Acq_time > dtLast && w.Acq_time <= dt
                                            orderby w.Acq_time
                                            select new WindData
                                            {
                                                AcquiredTime = w.Acq_time,
                                                Datas = WindDataHelper.ToWindRawDataArray(w.Data)
                                            };
                                foreach (WindData data in query) avgGen.Add(data);

                                // A null result writes no file, but dtLast still advances so the
                                // next window starts after this one.
                                PointWindData[] points = avgGen.Generate(dt);
                                if (points != null)
                                {
                                    string fileName = string.Format("{0}\\{1}_{2}.{3}", folderName, strDevName, dt.ToString("yyyyMMddHHmmss"), "csv");
                                    using (StreamWriter writer = new StreamWriter(fileName, false, Encoding.UTF8))
                                    {
                                        writer.WriteLine("高度(m),水平风向(°),水平风速(m/s),垂直风速(m/s),风信噪比");
                                        foreach (PointWindData point in points)
                                        {
                                            writer.WriteLine(string.Format("{0},{1},{2},{3},{4}", point.Height, point.WindDirection, point.WindSpeed, point.VerticalWindSpeed, point.WindSNR));
                                        }
                                    }
                                    count++;
                                    // Generation fills the second half: an interval ending 3600 s
                                    // into a 7200 s range gives 0.25 + 0.5 = 0.75, shown as 75.
                                    UpdateProgress("生成析构数据", (dt - dtFrom).TotalSeconds / totalSeconds / 2 + 0.5);
                                    UpdateLatestInfo(">>> 生成析构数据 ... {0}", count);
                                }
                                dtLast = dt;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddInfo("[{0:t}] !!! 发生了异常", DateTime.Now);
                AddInfo(ex.Message);
            }
            finally
            {
                // Runs after success, failure or stop, so the device connection is released in
                // every case.
                _client.Disconnect();
            }
            if (_stopSig) AddInfo("[{0:t}] 结束 ===== !!! 用户终止了加载过程。", DateTime.Now);
            else AddInfo("[{0:t}] 结束 ==========", DateTime.Now);
            // Cleared before the controls are re-enabled, so the next click starts a new run.
            _isRunning = false;
            SetControlStoped();
        }

        /// <summary>
        /// Returns the type of the first checked radio button; with none checked it falls back to
        /// five-minute averages.
        /// </summary>
        private AverageType GetAvgType()
        {
            if (this._rd5Min.IsChecked == true) return AverageType.Average5Minute;
            if (this._rd10Min.IsChecked == true) return AverageType.Average10Minute;
            if (this._rd15Min.IsChecked == true) return AverageType.Average15Minute;
            if (this._rd30Min.IsChecked == true) return AverageType.Average30Minute;
            if (this._rd1Hr.IsChecked == true) return AverageType.Average1Hour;
            if (this._rdRealtime.IsChecked == true) return AverageType.Raw;
            return AverageType.Average5Minute;
        }

        private void SetControlRunning()
        {
            this.Dispatcher.BeginInvoke(new Action(
                delegate()
                {
                    this._btnText.Text = "停止";
                    this._startTimePicker.IsEnabled = this._endTimePicker.IsEnabled = false;
                    this._btnSeleteFolder.IsEnabled = false;
                }));
        }
        private void SetControlStoped()
        {
            // Called from the worker thread, so the control changes are queued onto the UI thread.
            this.Dispatcher.BeginInvoke(new Action(
                delegate()
                {
                    this._btnText.Text = "加载";
                    this._startTimePicker.IsEnabled = this._endTimePicker.IsEnabled = true;
                    this._btnSeleteFolder.IsEnabled = true;
                }));
        }


        #region func

        private void AddInfo(string format, params object[] args)
        {
            AddInfo(string.Format(format, args));
        }
        private void UpdateLatestInfo(string format, params object[] args)
        {
            UpdateLatestInfo(string.Format(format, args));
        }

        private void AddInfo(string info)
        {
            // Queued asynchronously; the dispatcher runs queued actions in order, so a later
            // UpdateLatestInfo replaces this line.
            this.Dispatcher.BeginInvoke(new Action(
                delegate()
                {
                    this._lst.Items.Add(info);
                }));
        }

        private void UpdateLatestInfo(string info)
        {
            this.Dispatcher.BeginInvoke(new Action(
                delegate()
                {
                    // Replaces the last item instead of appending, so running counters update in
                    // place.
                    this._lst.Items[this._lst.Items.Count - 1] = info;
                }));
        }

        private void ClearInfo()
        {
            this.Dispatcher.BeginInvoke(new Action(
                delegate()
                {
                    this._lst.Items.Clear();
                }));
        }

        private void UpdateProgress(string stepInfo, int progress)
        {
            this.Dispatcher.BeginInvoke(new Action(
                delegate()
                {
                    this._txtStep.Text = stepInfo;
                    this._progressBar.Value = progress;
                }));
        }

        private void UpdateProgress(string stepInfo, double progress)
        {
            this.Dispatcher.BeginInvoke(new Action(
                delegate()
                {
                    this._txtStep.Text = stepInfo;
                    // Takes a 0–1 fraction and scales it by 100 for the bar's value.
                    this._progressBar.Value = progress * 100;
                }));
        }
        #endregion
    }
}
