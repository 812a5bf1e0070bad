/*
 * Downloads a lidar device's wind data from the cloud service for a chosen time range and writes
 * CSV files into a chosen folder, either one per raw record or one per averaging interval. The
 * download button checks the inputs on the UI thread, copies them into locals, then starts a
 * worker thread that connects through MXProxy and reads records one at a time until none are left.
 * Averaged mode first stores the records in a temporary SQL CE database, then averages them
 * interval by interval. The worker and the UI share _isRunning and the volatile _stopSig, and
 * every UI update from the worker is queued through Dispatcher.BeginInvoke.
 */
using Microsoft.Win32;
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WindCache.DataFile;
using WNDMX;
using WNDMX.WCService;
using Wind.Data;
namespace WindDataVisual
{
    /// <summary>
    /// CloudDownloadCSVDialog.xaml 的交互逻辑
    /// </summary>
    public partial class CloudDownloadCSVDialog : Window
    {
        /// <summary>
        /// Each run replaces this with a fresh proxy, and the worker logs it out in its finally
        /// block.
        /// </summary>
        MXProxy _mxProxy = null;
        /// <summary>
        /// Set on the UI thread before the worker starts and cleared by the worker when it ends;
        /// while set, the download button acts as a stop button.
        /// </summary>
        bool _isRunning = false;
        /// <summary>
        /// Volatile so the worker's loops see a stop request made on the UI thread without caching
        /// the old value.
        /// </summary>
        volatile bool _stopSig = false;
        /// <summary>
        /// Uses a short-lived proxy only to check the stored identity, then shows either a greeting
        /// with the user name or a prompt to log in.
        /// </summary>
        public CloudDownloadCSVDialog()
        {
            InitializeComponent();
            MXProxy mxProxy = new MXProxy();
            mxProxy.ServiceURL = Properties.Settings.Default.CloudServer;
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
        /// Only an OK result updates the folder box; cancelling keeps the previous path.
        /// </summary>
        private void _btnSeleteFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fdlg = new System.Windows.Forms.FolderBrowserDialog();
            if (fdlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _txtFolderName.Text = fdlg.SelectedPath;
            }
        }

        /// <summary>
        /// While a run is active a click only requests a stop. Otherwise the inputs are checked in
        /// this order: device, both times, start before end, folder. The first failure shows a
        /// message and returns without starting.
        /// </summary>
        private void _btnDownLoad_Click(object sender, RoutedEventArgs e)
        {
            if (_isRunning)
            {
                _stopSig = true;
                return;
            }
            if (string.IsNullOrEmpty(_txtDevName.Text))
            {
                MessageBox.Show("请填写设备编号。");
                return;
            }
            if (!_startTimePicker.SelectedDateTime.HasValue || !_endTimePicker.SelectedDateTime.HasValue)
            {
                MessageBox.Show("请选择起止时间。");
                return;
            }
            if (_startTimePicker.SelectedDateTime.Value >= _endTimePicker.SelectedDateTime.Value)
            {
                MessageBox.Show("起始时间必须小于截止时间，请重新选择。");
                return;
            }
            if (string.IsNullOrEmpty(_txtFolderName.Text))
            {
                MessageBox.Show("请选择文件目录。");
                return;
            }
            // Reset so a stop requested in an earlier run does not end this one at once.
            _stopSig = false;
            _isRunning = true;
            SetControlRunning();
            // Values are copied into locals because the worker thread cannot read WPF controls.
            DateTime dtFrom = _startTimePicker.SelectedDateTime.Value;
            DateTime dtTo = _endTimePicker.SelectedDateTime.Value;
            string folderName = _txtFolderName.Text;
            string comment = _txtComment.Text;
            string devName = _txtDevName.Text;
            AverageType avgType = GetAvgType();
            Thread th = new Thread(new ParameterizedThreadStart((param) =>
            {
                _mxProxy = new MXProxy();
                _mxProxy.ServiceURL = Properties.Settings.Default.CloudServer;
                AddInfo("[{0:t}] ------ 开始加载数据 ------", DateTime.Now);
                // Length of the range in seconds, used to turn record times into a progress
                // fraction. For a one-hour range this is 3600, so a record 1800 s after the start
                // gives 0.5.
                double nTotal = (dtTo - dtFrom).TotalSeconds;
                int nCnt = 0;
                try
                {
                    AddInfo("连接云端 ... ");
                    // Only Success goes on to download. Timeout and the two login failures log a
                    // message, and any other result logs nothing before the end line.
                    LoginResult lr = _mxProxy.Connect();
                    if (lr == LoginResult.Success)
                    {
                        AddInfo("请求设备 < {0} > ... ", devName);
                        // A null result is reported as a missing device and nothing is downloaded.
                        WDLidarInfo wdInfo = _mxProxy.Client.AccessLidar(devName, 1);
                        if (wdInfo != null)
                        {
                            //realtime
                            if (avgType == AverageType.Raw)
                            {
                                AddInfo(">>> 下载原始数据 ... 0");
                                // Starts the query; ReadNextRealtimeWindData then yields records
                                // until it returns null.
                                _mxProxy.Client.BeginQueryRealtimeWindData(dtFrom, dtTo);
                                while (!_stopSig)
                                {
                                    Wind.Data.WindDataBin wd = _mxProxy.Client.ReadNextRealtimeWindData();
                                    if (wd == null) break;
                                    // The name is device plus the record time to the second.
                                    // Because the writer overwrites, two records within the same
                                    // second leave only the later one.
                                    string fileName = string.Format("{0}\\{1}_{2}.{3}", folderName, devName, wd.AcquiredTime.ToString("yyyyMMddHHmmss"), "csv");
                                    using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.UTF8))
                                    {
                                        sw.WriteLine("高度(m),水平风向(°),水平风速(m/s),垂直风速(m/s),风信噪比");
                                        foreach (WindRawData raw in WindDataHelper.ToWindRawDataArray(wd.Data))
                                        {
                                            sw.WriteLine(string.Format("{0},{1},{2},{3},{4}", raw.Range, raw.WindDirection, raw.WindSpeed, raw.VerticalAirFlow, raw.WindSNR));
                                        }
                                    }
                                    nCnt++;
                                    // In raw mode the whole range maps onto the full bar.
                                    UpdateProgress("下载数据", (wd.AcquiredTime - dtFrom).TotalSeconds / nTotal);
                                    UpdateLatestInfo(">>> 下载原始数据 ... {0}", nCnt);
                                }
                            }
                            else
                            {
                                AddInfo(">>> 下载原始数据 ... 0");
                                _mxProxy.Client.BeginQueryRealtimeWindData(dtFrom, dtTo);
                                // A relative path, so it resolves against the current working
                                // directory. Any old file is deleted so CreateDatabase starts
                                // empty. Both size limits are in megabytes.
                                string tempFileFullName = "wcdftemp";
                                SqlCeConnectionStringBuilder sqlceBuilder = new SqlCeConnectionStringBuilder();
                                sqlceBuilder.TempFileMaxSize = 1024;
                                sqlceBuilder.MaxDatabaseSize = 1024;
                                sqlceBuilder.DataSource = tempFileFullName;
                                if (File.Exists(tempFileFullName))
                                    File.Delete(tempFileFullName);

                                using (SqlCeConnection sqlceConnection = new SqlCeConnection(sqlceBuilder.ConnectionString))
                                {
                                    using (WindCacheDataFile wcdf = new WindCacheDataFile(sqlceConnection))
                                    {
                                        wcdf.CreateDatabase();
                                        // Will hold the time of the first stored record, which
                                        // becomes the start of the averaging intervals.
                                        DateTime dtFirst = new DateTime();
                                        while (!_stopSig)
                                        {
                                            Wind.Data.WindDataBin wd = _mxProxy.Client.ReadNextRealtimeWindData();
                                            if (wd == null) break;
                                            // Records without data are neither stored nor counted,
                                            // so they cannot become dtFirst.
                                            if (wd.Data != null)
                                            {
                                                Wind_Data wdat = new Wind_Data() { Acq_time = wd.AcquiredTime, Data = wd.Data };
                                                wcdf.Wind_Data.InsertOnSubmit(wdat);
                                                // Submitting after each insert writes every record
                                                // to the database as it arrives.
                                                wcdf.SubmitChanges();
                                                nCnt++;
                                                // Downloading fills only the first half of the bar.
                                                // A record halfway through the range shows 0.25.
                                                UpdateProgress("下载数据", (wd.AcquiredTime - dtFrom).TotalSeconds / nTotal / 2);
                                                UpdateLatestInfo(">>> 下载原始数据 ... {0}", nCnt);
                                                if (nCnt == 1) dtFirst = wd.AcquiredTime;
                                            }
                                        }
                                        AddInfo(">>> 生成析构数据 ... 0");
                                        // Averaging is skipped if the user stopped the run or
                                        // nothing was stored, so no CSV files are written in those
                                        // cases.
                                        if (!_stopSig && nCnt > 0)
                                        {
                                            AvgTimeGennerator atg = new AvgTimeGennerator();
                                            atg.AvgType = avgType;
                                            atg.StartTime = dtFirst;

                                            // Starting one tick before the first record lets the
                                            // strict "greater than dtLast" filter include that
                                            // record in the first interval.
                                            DateTime dtLast = dtFirst.AddTicks(-1);
                                            nCnt = 0;
                                            WindDataAvgGennerator gen = new WindDataAvgGennerator();
                                            // Walks the interval end times produced by atg,
                                            // starting from dtFirst, until one passes dtTo; a stop
                                            // request ends the walk early.
                                            for (DateTime dt = atg.Current; dt <= dtTo; dt = atg.Next)
                                            {
                                                if (_stopSig) break;
                                                gen.ClearToCaculating();
                                                // Selects the records in the half-open window
                                                // (dtLast, dt], oldest first. Since dtLast then
                                                // moves to dt, each record falls into exactly one
                                                // window.
                                                var wds = from w in wcdf.Wind_Data
                                                          where w.Acq_time > dtLast && w.Acq_time <= dt
                                                          orderby w.Acq_time
                                                          select new WindData() { AcquiredTime = w.Acq_time, Datas = WindDataHelper.ToWindRawDataArray(w.Data) };
                                                foreach (var wd in wds) gen.Add(wd);
                                                // A null result writes no file for this interval.
                                                // dtLast still advances, so those records are not
                                                // reused later.
                                                PointWindData[] pwds = gen.Generate(dt);
                                                if (pwds != null)
                                                {
                                                    // Averaged files are named by the interval's end
                                                    // time, not by any record time.
                                                    string fileName = string.Format("{0}\\{1}_{2}.{3}", folderName, devName, dt.ToString("yyyyMMddHHmmss"), "csv");
                                                    using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.UTF8))
                                                    {
                                                        sw.WriteLine("高度(m),水平风向(°),水平风速(m/s),垂直风速(m/s),风信噪比");
                                                        foreach (var pwd in pwds)
                                                        {
                                                            sw.WriteLine(string.Format("{0},{1},{2},{3},{4}", pwd.Height, pwd.WindDirection, pwd.WindSpeed, pwd.VerticalWindSpeed, pwd.WindSNR));
                                                        }
                                                    }
                                                    nCnt++;
                                                    // Averaging fills the second half of the bar, from
                                                    // 0.5 at dtFrom to 1.0 at dtTo.
                                                    UpdateProgress("生成析构数据", (dt - dtFrom).TotalSeconds / nTotal / 2 + 0.5);
                                                    UpdateLatestInfo(">>> 生成析构数据 ... {0}", nCnt);
                                                }
                                                dtLast = dt;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            AddInfo("失败，设备不存在！");
                        }
                    }
                    else if (lr == LoginResult.Timeout)
                    {
                        AddInfo("失败，网络超时。 ");
                    }
                    else if (lr == LoginResult.LoginFailed || lr == LoginResult.NotLoggedIn)
                    {
                        AddInfo("登录失败，请检查用户名和密码。 ");
                    }

                }
                catch (Exception ex)
                {
                    // Any exception is logged with the time and its message, and the worker then
                    // continues to the logout and end line.
                    AddInfo("[{0:t}] !!! 发生了异常", DateTime.Now);
                    AddInfo(ex.Message);
                }
                finally
                {
                    // Runs on every path, including failures and stops.
                    _mxProxy.Logout();
                }
                // The end line records whether the stop flag was set when the worker finished.
                if (_stopSig)
                    AddInfo("[{0:t}] 结束 ===== !!! 用户终止了加载过程。", DateTime.Now);
                else
                    AddInfo("[{0:t}] 结束 ==========", DateTime.Now);

                // Cleared before the controls are restored so the next click starts a new run.
                _isRunning = false;
                SetControlStoped();
            }));
            th.Start();
        }

        /// <summary>
        /// The first checked option in this order wins; if none is checked the result is
        /// five-minute averaging.
        /// </summary>
        private AverageType GetAvgType()
        {
            if (_rd5Min.IsChecked == true)
                return AverageType.Average5Minute;
            if (_rd10Min.IsChecked == true)
                return AverageType.Average10Minute;
            if (_rd15Min.IsChecked == true)
                return AverageType.Average15Minute;
            if (_rd30Min.IsChecked == true)
                return AverageType.Average30Minute;
            if (_rd1Hr.IsChecked == true)
                return AverageType.Average1Hour;
            if (_rdRealtime.IsChecked == true)
                return AverageType.Raw;

            return AverageType.Average5Minute;
        }

        /// <summary>
        /// Relabels the button as a stop button and locks the time pickers and folder button while
        /// a run is active.
        /// </summary>
        private void SetControlRunning()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _btnText.Text = "停止";
                _startTimePicker.IsEnabled = false;
                _endTimePicker.IsEnabled = false;
                _btnSeleteFolder.IsEnabled = false;
            }));
        }

        /// <summary>
        /// Called from the worker thread, so the changes are queued onto the UI thread.
        /// </summary>
        private void SetControlStoped()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _btnText.Text = "加载";
                _startTimePicker.IsEnabled = true;
                _endTimePicker.IsEnabled = true;
                _btnSeleteFolder.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Formats the text, then appends it as a new log line.
        /// </summary>
        void AddInfo(string format, params object[] args)
        {
            AddInfo(string.Format(format, args));
        }

        /// <summary>
        /// Formats the text, then overwrites the newest log line.
        /// </summary>
        void UpdateLatestInfo(string format, params object[] args)
        {
            UpdateLatestInfo(string.Format(format, args));
        }

        /// <summary>
        /// Queued with BeginInvoke, so entries appear in call order but after the call has already
        /// returned.
        /// </summary>
        void AddInfo(string info)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _lst.Items.Add(info);
            }));
        }

        /// <summary>
        /// Replaces the last list item, so a counter line such as "... 0" added by AddInfo is
        /// updated in place. Queue order ensures that add runs before this update.
        /// </summary>
        void UpdateLatestInfo(string info)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _lst.Items[_lst.Items.Count - 1] = info;
            }));
        }

        /// <summary>
        /// Empties the log list on the UI thread.
        /// </summary>
        void ClearInfo()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _lst.Items.Clear();
            }));
        }

        /// <summary>
        /// The integer form sets the bar value as given.
        /// </summary>
        void UpdateProgress(string stepInfo, int progress)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _txtStep.Text = stepInfo;
                _progressBar.Value = progress;
            }));
        }

        /// <summary>
        /// Takes a fraction and multiplies it by 100, so 0.25 sets the bar to 25.
        /// </summary>
        void UpdateProgress(string stepInfo, double progress)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _txtStep.Text = stepInfo;
                _progressBar.Value = (progress * 100);
            }));
        }

        /// <summary>
        /// Opens the login setup dialog with a fresh proxy, telling it whether a stored identity
        /// already checks out. If the dialog is accepted, the greeting is refreshed. The proxy is
        /// logged out afterwards either way.
        /// </summary>
        private void btnSetupLogin_Click(object sender, RoutedEventArgs e)
        {
            LoginSetupDlg lsdlg = new LoginSetupDlg();
            MXProxy mxProxy = new MXProxy();
            mxProxy.ServiceURL = Properties.Settings.Default.CloudServer;
            lsdlg.MXClient = mxProxy;
            if (mxProxy.CheckIDInfo())
                lsdlg.InitReason = LoginResult.Success;
            else
                lsdlg.InitReason = LoginResult.NotLoggedIn;
            if (lsdlg.ShowDialog() == true)
            {
                txtUserName.Text = string.Format("你好, {0}", mxProxy.UserName);
            }
            mxProxy.Logout();
        }
    }
}
