/*
 * Downloads one device's wind data for a chosen time span from a cloud service into a single CSV
 * file in a chosen folder, keeping only heights inside an entered range. The download button
 * checks the inputs and then starts a background thread. That thread connects and confirms the
 * device, then takes one of two routes: it streams raw batches straight to the CSV, or it caches
 * them in a local SQL CE file and writes one averaged row set per interval. While a run is active
 * the same button sets a volatile stop flag that both loops check. Every UI update from the thread
 * goes through Dispatcher.BeginInvoke helpers.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Wind.Data;
using WindCache.DataFile;
using System.Threading;
using System.IO;
using System.Data.SqlServerCe;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace WindDataVisual
{
    /// <summary>
    /// CloudDownloadCSVInOneFileDialog.xaml 的交互逻辑
    /// </summary>
    public partial class CloudDownloadCSVInOneFileDialog : Window
    {
        /// <summary>
        /// Proxy used by the worker thread; each run replaces it with a new instance and logs it
        /// out in the finally block.
        /// </summary>
        WNDMX.MXProxy _mxProxy = null;

        /// <summary>
        /// The proxy built here is local and only reads the stored identity to pick the greeting
        /// text; it is never assigned to _mxProxy.
        /// </summary>
        public CloudDownloadCSVInOneFileDialog()
        {
            InitializeComponent();

            WNDMX.MXProxy mxProxy = new WNDMX.MXProxy();
            mxProxy.ServiceURL = WindDataVisual.Properties.Settings.Default.CloudServer;

            if (mxProxy.CheckIDInfo())
            {
                txtUserName.Text = string.Format("你好, {0}", mxProxy.UserName);
            }
            else
            {
                txtUserName.Text = "需要您登录云端。";
            }
        }

        /// <summary>
        /// The folder text changes only when the dialog returns OK; cancelling keeps the previous
        /// path.
        /// </summary>
        private void _btnSeleteFolderClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _txtFolderName.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// _isRunning is set on the UI thread at start and reset on the UI thread through
        /// SetControlStoped. _stopSig is volatile because the UI thread writes it while the worker
        /// loops read it.
        /// </summary>
        bool _isRunning = false;
        volatile bool _stopSig = false;
        /// <summary>
        /// One button both starts and stops. While a run is active a click only raises the stop
        /// flag. Otherwise the checks run in order, and the first one that fails shows its message
        /// and starts nothing.
        /// </summary>
        private void _btnDownLoad_Click(object sender, RoutedEventArgs e)
        {
            if (_isRunning)
            {
                _stopSig = true;
            }
            else
            {
                if (string.IsNullOrEmpty(_txtDevName.Text))
                {
                    MessageBox.Show("请填写设备编号。");
                }
                else if (!_startTimePicker.SelectedDateTime.HasValue || !_endTimePicker.SelectedDateTime.HasValue)
                {
                    MessageBox.Show("请选择起止时间。");
                }
                else if (_startTimePicker.SelectedDateTime.Value >= _endTimePicker.SelectedDateTime.Value)
                {
                    MessageBox.Show("起始时间必须小于截止时间，请重新选择。");
                }
                else if (string.IsNullOrEmpty(_txtFolderName.Text))
                {
                    MessageBox.Show("请选择文件目录。");
                }
                else if (string.IsNullOrEmpty(_txtMinRange.Text) || string.IsNullOrEmpty(_txtMaxRange.Text))
                {
                    MessageBox.Show("请填写高度范围值。");
                }
                else
                {
                    int minRange = 0;
                    int maxRange = 0;

                    // Because of the short-circuit, maxRange is parsed only when minRange parses.
                    // Both bounds are later compared inclusively against each row's height.
                    if (!int.TryParse(_txtMinRange.Text, out minRange) || !int.TryParse(_txtMaxRange.Text, out maxRange))
                    {
                        MessageBox.Show("当前高度范围不为数值型，请正确填写高度范围值。");
                    }
                    else if(!(minRange < maxRange))
                    {
                        MessageBox.Show("高度范围起始数值必须小于终止数值。");
                    }
                    else
                    {
                        // The flag is cleared before the thread starts, so a stop from an earlier
                        // run cannot end this run at once.
                        _stopSig = false;
                        _isRunning = true;
                        SetControlRunning();

                        // Control values are copied into locals here because the worker thread
                        // cannot read WPF controls directly.
                        DateTime dtFrom = _startTimePicker.SelectedDateTime.Value;
                        DateTime dtTo = _endTimePicker.SelectedDateTime.Value;

                        string folderName = _txtFolderName.Text;
                        string comments = _txtComment.Text;
                        string devName = _txtDevName.Text;

                        // The averaging choice is read on the UI thread for the same reason; Raw
                        // selects the direct streaming path.
                        AverageType avgType = GetAvgType();

                        // 启动线程
                        Thread th = new Thread(new ParameterizedThreadStart(delegate(object param)
                        {
                            // 创建当前用户的客户端
                            _mxProxy = new WNDMX.MXProxy();
                            // Reads the same CloudServer setting as the constructor, so the run
                            // talks to the server used for the greeting check.
                            _mxProxy.ServiceURL = WindDataVisual.Properties.Settings.Default.CloudServer;

                            // Progress fractions below divide by totalSeconds, which is positive
                            // because the start was checked to be earlier than the end. For
                            // example, a span of 7200 seconds with a batch acquired 3600 seconds
                            // after the start gives 0.5.
                            AddInfo("[{0:t}] ------ 开始加载数据 ------", DateTime.Now);

                            // 总时间
                            double totalSeconds = (dtTo - dtFrom).TotalSeconds;
                            StreamWriter sw = null;
                            try
                            {
                                AddInfo("连接云端 ... ");

                                // Counts received batches during download; the averaging path
                                // resets it and reuses it to count written intervals.
                                int recvCount = 0;

                                // 当前已经没有登录，所以需要重新连接服务器
                                WNDMX.LoginResult result = _mxProxy.Connect();

                                // Only Success continues. Timeout, LoginFailed and NotLoggedIn
                                // each log a message; any other result logs nothing before the
                                // closing line.
                                if (result == WNDMX.LoginResult.Success)
                                {

                                    AddInfo(string.Format("请求设备 < {0} > ... ", devName));

                                    // 确认设备
                                    WNDMX.WCService.WDLidarInfo lidar = _mxProxy.Client.AccessLidar(devName, 1);

                                    if (lidar != null)
                                    {
                                        // Raw mode writes each batch as it arrives, with no local
                                        // cache.
                                        if (avgType == AverageType.Raw)
                                        {
                                            AddInfo(">>> 下载原始数据 ... 0");

                                            // 请求服务器端加载指定时间段的数据
                                            _mxProxy.Client.BeginQueryRealtimeWindData(dtFrom, dtTo);

                                            // The name is folder\device_start_end_RawData.csv,
                                            // with both stamps in yyyyMMddHHmm. An existing file
                                            // of that name is overwritten because append is false.
                                            string fileName = string.Format("{0}\\{1}_{2}_{3}_{4}", folderName, devName, dtFrom.ToString("yyyyMMddHHmm"), dtTo.ToString("yyyyMMddHHmm"), "RawData.csv");

                                            using (sw = new StreamWriter(fileName, false, Encoding.UTF8))
                                            {
                                                sw.WriteLine("时间,高度(m),水平风向(°),水平风速(m/s),垂直风速(m/s)");

                                                // 开始读取数据
                                                while (!_stopSig)
                                                {
                                                    // 从缓冲区中读一批 WindDataBin
                                                    WindDataBin winDataBin = _mxProxy.Client.ReadNextRealtimeWindData();

                                                    // 如果 WindDataBin 为 null，则读取结束
                                                    if (winDataBin == null)
                                                    {
                                                        break;
                                                    }

                                                    // One batch decodes into many per-height rows, and
                                                    // every written row carries the batch's acquisition
                                                    // time.
                                                    WindRawData[] winData = WindDataHelper.ToWindRawDataArray(winDataBin.Data);

                                                    foreach (WindRawData data in winData)
                                                    {
                                                        // Both bounds are inclusive, so rows exactly at
                                                        // minRange or maxRange are kept.
                                                        if (data.Range >= minRange && data.Range <= maxRange)
                                                        {
                                                            sw.WriteLine(string.Format("{0},{1},{2},{3},{4}", winDataBin.AcquiredTime, data.Range, data.WindDirection, data.WindSpeed, data.VerticalAirFlow));
                                                        }
                                                    }

                                                    // In raw mode the progress fraction runs from 0 to 1
                                                    // over the whole bar, since no second phase follows.
                                                    recvCount++;

                                                    // 计算进度
                                                    UpdateProgress("下载数据", (winDataBin.AcquiredTime - dtFrom).TotalSeconds / totalSeconds);
                                                    // This replaces the last list item, which is the
                                                    // "... 0" line added before the loop. Both calls are
                                                    // queued to the dispatcher in order, so the count
                                                    // updates that line in place.
                                                    UpdateLatestInfo(">>> 下载原始数据 ... {0}", recvCount);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Averaged modes run in two phases: first cache every
                                            // batch locally, then average the cached data interval
                                            // by interval.
                                            AddInfo(">>> 下载原始数据 ... 0");

                                            // 请求服务器端加载指定时间段的数据
                                            _mxProxy.Client.BeginQueryRealtimeWindData(dtFrom, dtTo);

                                            // 临时文件
                                            string tempFile = "wcdftemp";
                                            // TempFileMaxSize and MaxDatabaseSize are in
                                            // megabytes, so the cache and its temp file may each
                                            // grow to 1024 MB.
                                            SqlCeConnectionStringBuilder builder = new SqlCeConnectionStringBuilder();
                                            builder.TempFileMaxSize = 1024;
                                            builder.MaxDatabaseSize = 1024;
                                            // The relative name resolves against the process's
                                            // current directory, so the cache lands wherever the
                                            // application is running from.
                                            builder.DataSource = tempFile;
                                            {
                                                // The old cache is deleted first so CreateDatabase
                                                // starts from an empty file and no batches from a
                                                // previous run are averaged again.
                                                if (File.Exists(tempFile)) File.Delete(tempFile);

                                                using (SqlCeConnection conn = new SqlCeConnection(builder.ConnectionString))
                                                {
                                                    using (WindCacheDataFile dwc = new WindCacheDataFile(conn))
                                                    {
                                                        dwc.CreateDatabase();
                                                        // Records the first batch's time. Averaging
                                                        // intervals start from this time rather than from
                                                        // dtFrom.
                                                        DateTime firstTime = default(DateTime);
                                                        // 开始读取数据
                                                        while (!_stopSig)
                                                        {
                                                            // 从缓冲区中读一批 WindDataBin
                                                            WindDataBin winDataBin = _mxProxy.Client.ReadNextRealtimeWindData();

                                                            // 如果 WindDataBin 为 null，则读取结束
                                                            if (winDataBin == null)
                                                            {
                                                                break;
                                                            }
                                                            
                                                            
                                                            Wind_Data winData = new Wind_Data()
                                                            {
                                                                Acq_time = winDataBin.AcquiredTime,
                                                                Data = winDataBin.Data
                                                            };

                                                            // Each batch is committed before the next read, so
                                                            // every batch read is already in the cache when the
                                                            // loop stops.
                                                            dwc.Wind_Data.InsertOnSubmit(winData);
                                                            dwc.SubmitChanges();


                                                            recvCount++;

                                                            // 计算进度
                                                            UpdateProgress("下载数据",(winDataBin.AcquiredTime - dtFrom).TotalSeconds / totalSeconds / 2);
                                                            UpdateLatestInfo(">>> 下载原始数据 ... {0}", recvCount);

                                                            // Only the first batch sets firstTime; it stays
                                                            // default when nothing arrives, and the check below
                                                            // then skips averaging.
                                                            if (recvCount == 1) firstTime = winDataBin.AcquiredTime;
                                                        }

                                                        AddInfo(">>> 生成析构数据 ... 0");

                                                        // A stop or an empty download skips the second phase
                                                        // entirely, so no averaged CSV file is created.
                                                        if (!_stopSig && recvCount != 0)
                                                        {
                                                            // The generator supplies the interval end times: the
                                                            // loop starts at Current and moves on through Next.
                                                            AvgTimeGennerator avgTime = new AvgTimeGennerator();
                                                            avgTime.AvgType = avgType;
                                                            avgTime.StartTime = firstTime;

                                                            // One tick before firstTime, so the first window
                                                            // (dtLast, dt] still includes the record stamped
                                                            // exactly at firstTime.
                                                            DateTime dtLast = firstTime.AddTicks(-1);

                                                            recvCount = 0;
                                                            WindDataAvgGennerator avg = new WindDataAvgGennerator();

                                                            // The name is folder\device_start_end_<averaging
                                                            // type name>.csv; an existing file is overwritten.
                                                            string fileName = string.Format("{0}\\{1}_{2}_{3}_{4}.{5}", folderName, devName, dtFrom.ToString("yyyyMMddHHmm"), dtTo.ToString("yyyyMMddHHmm"), avgType, "csv");

                                                            using (sw = new StreamWriter(fileName, false, Encoding.UTF8))
                                                            {
                                                                sw.WriteLine("时间, 高度(m),水平风向(°),水平风速(m/s),垂直风速(m/s)");

                                                                // The loop ends once an interval end passes dtTo, so
                                                                // the last interval considered ends at or before
                                                                // dtTo.
                                                                for (DateTime dt = avgTime.Current; dt <= dtTo; dt = avgTime.Next)
                                                                {
                                                                    if (_stopSig) break;

                                                                    // The accumulator is emptied for each interval, so
                                                                    // every averaged row covers only its own window.
                                                                    avg.ClearToCaculating();

                                                                    // The window excludes dtLast and includes dt.
                                                                    // Because dtLast advances to dt each pass, every
                                                                    // cached record falls into exactly one interval.
                                                                    var qu = from w in dwc.Wind_Data
                                                                             where w.Acq_time > dtLast && w.Acq_time <= dt
                                                                             orderby w.Acq_time ascending
                                                                             select new WindData()
                                                                             {
                                                                                 AcquiredTime = w.Acq_time,
                                                                                 Datas = WindDataHelper.ToWindRawDataArray(w.Data)
                                                                             };

                                                                    foreach (var q in qu) avg.Add(q);

                                                                    // Generate may return null; that interval then
                                                                    // writes nothing and is not counted.
                                                                    var ret = avg.Generate(dt);

                                                                    if (ret != null)
                                                                    {
                                                                        foreach (PointWindData p in ret)
                                                                        {
                                                                            if (p.Height >= minRange && p.Height <= maxRange)
                                                                            {
                                                                                // Averaged rows are stamped with the interval end
                                                                                // dt, not with any record's time.
                                                                                sw.WriteLine(string.Format("{0},{1},{2},{3},{4}", dt, p.Height, p.WindDirection, p.WindSpeed, p.VerticalWindSpeed));
                                                                            }
                                                                        }

                                                                        recvCount++;

                                                                        // Averaging fills the second half of the bar.
                                                                        // Example: dt 3600 seconds after dtFrom in a 7200
                                                                        // second span gives 0.25 + 0.5 = 0.75.
                                                                        UpdateProgress("生成析构数据", (dt - dtFrom).TotalSeconds / totalSeconds / 2 + 0.5);
                                                                        UpdateLatestInfo(">>> 生成析构数据 ... {0}", recvCount);
                                                                    }

                                                                    // dtLast advances even when Generate returned null,
                                                                    // so an interval that produced nothing never carries
                                                                    // its records into the next one.
                                                                    dtLast = dt;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The device lookup returned null, so nothing is
                                        // downloaded and no file is created.
                                        AddInfo("失败，设备不存在！");
                                    }
                                }
                                else if (result == WNDMX.LoginResult.Timeout)
                                {
                                    AddInfo("失败，网络超时。 ");
                                }
                                else if (result == WNDMX.LoginResult.LoginFailed || result == WNDMX.LoginResult.NotLoggedIn)
                                {
                                    AddInfo("登录失败，请检查用户名和密码。 ");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception ends the run with its message in the list; the
                                // logout, the closing line and the control reset below still run.
                                AddInfo("[{0:t}] !!! 发生了异常", DateTime.Now);
                                AddInfo(ex.Message);
                            }
                            finally
                            {
                                // Runs whatever the connection result, so every run ends with a
                                // logout.
                                _mxProxy.Logout();
                            }
                            // The closing line reports a stop whenever the flag is set, including
                            // a stop requested just as the data ran out.
                            if (_stopSig)
                                AddInfo("[{0:t}] 结束 ===== !!! 用户终止了加载过程。", DateTime.Now);
                            else
                                AddInfo("[{0:t}] 结束 ==========", DateTime.Now);
                            // Restores the controls and clears _isRunning on the UI thread; only
                            // after this does the button start a new run.
                            SetControlStoped();
                        }));
                        th.Start();
                    }
                }
            }
        }

        /// <summary>
        /// The first checked button in this order wins. IsChecked is nullable, so it is compared
        /// with true. If none is checked, five-minute averaging is used.
        /// </summary>
        private AverageType GetAvgType()
        {
            if (_rd5Min.IsChecked == true) return AverageType.Average5Minute;
            if (_rd10Min.IsChecked == true) return AverageType.Average10Minute;
            if (_rd15Min.IsChecked == true) return AverageType.Average15Minute;
            if (_rd30Min.IsChecked == true) return AverageType.Average30Minute;
            if (_rd1Hr.IsChecked == true) return AverageType.Average1Hour;
            if (_rdRealtime.IsChecked == true) return AverageType.Raw;

            return AverageType.Average5Minute;
        }
        /// <summary>
        /// Only the button text, both time pickers and the folder button change; the device, height
        /// range, comment and averaging controls stay editable but are already copied for this run.
        /// </summary>
        private void SetControlRunning()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _btnText.Text = "停止";
                _startTimePicker.IsEnabled = false;
                _endTimePicker.IsEnabled = false;
                _btnSeleteFolder.IsEnabled = false;
            }));
        }

        private void SetControlStoped()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _btnText.Text = "加载";
                _startTimePicker.IsEnabled = true;
                _endTimePicker.IsEnabled = true;
                _btnSeleteFolder.IsEnabled = true;
                _isRunning = false;
            }));
        }

        /// <summary>
        /// Formats first, then queues the text through the string overload; callers that pass an
        /// already formatted string reach that overload directly.
        /// </summary>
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
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _lst.Items.Add(info);
            }));
        }

        /// <summary>
        /// Expects the list to hold at least one item, because it overwrites the item at Count - 1.
        /// </summary>
        private void UpdateLatestInfo(string info)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _lst.Items[_lst.Items.Count - 1] = info;
            }));
        }

        private void ClearInfo()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _lst.Items.Clear();
            }));
        }

        /// <summary>
        /// progress - 整数，从0～100
        /// </summary>
        private void UpdateProgress(string stepInfo, int progress)
        {
            // The value is assigned unchanged, unlike the double overload below.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _txtStep.Text = stepInfo;
                _progressBar.Value = progress;
            }));
        }

        /// <summary>
        /// Takes a fraction from 0 to 1 and scales it by 100 for the bar, so 0.75 displays as 75.
        /// </summary>
        private void UpdateProgress(string stepInfo, double progress)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _txtStep.Text = stepInfo;
                _progressBar.Value = progress * 100;
            }));
        }

        /// <summary>
        /// Builds a temporary proxy for the login dialog. Its initial state reflects whether an
        /// identity is already stored. The greeting is refreshed only when the dialog returns true,
        /// and the proxy is logged out however the dialog closes.
        /// </summary>
        private void btnSetupLogin_Click(object sender, RoutedEventArgs e)
        {
            WNDMX.LoginSetupDlg dlg = new WNDMX.LoginSetupDlg();
            WNDMX.MXProxy mxProxy = new WNDMX.MXProxy();
            mxProxy.ServiceURL = WindDataVisual.Properties.Settings.Default.CloudServer;
            dlg.MXClient = mxProxy;

            if (mxProxy.CheckIDInfo())
                dlg.InitReason = WNDMX.LoginResult.Success;
            else
                dlg.InitReason = WNDMX.LoginResult.NotLoggedIn;

            if (dlg.ShowDialog() == true)
            {
                txtUserName.Text = string.Format("你好, {0}", mxProxy.UserName);
            }

            mxProxy.Logout();
        }
    }
}
