/*
 * Downloads wind records for one named device from the cloud service over a chosen time span,
 * writes them to a raw data file through a new WindAnalystProject, and, unless raw data is chosen,
 * groups them into averaged bins. A Load click checks the inputs on the UI thread and then starts
 * one background thread that connects, reads records until the stream ends or a stop is requested,
 * averages, and sets DownLoadingResult. The UI thread and the worker share the Project, the result
 * and two flags. Every control update from the worker is queued through the Dispatcher of the
 * element named dialog. The OK button is enabled only after a successful download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Threading;

using LidarWare.Tools;
using Wind.Data;
using WindCache.DataFile;
using WindDataLoader;

namespace WindDataVisual
{
    /// <summary>
    /// LoadCloudDataDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoadCloudDataDialog : Window
    {
        /// <summary>
        /// Set by the worker thread to a new proxy on each download and logged out in its finally
        /// block.
        /// </summary>
        WNDMX.MXProxy _mxProxy = null;

        /// <summary>
        /// True from the start of a download until the worker's last step; btnLoad_Click uses it to
        /// decide whether the Load button starts a download or stops one.
        /// </summary>
        bool _isDowndLoading = false;
        /// <summary>
        /// Volatile because the UI thread sets it while the worker reads it in its loops, so the
        /// worker must see each change without a cached copy.
        /// </summary>
        volatile bool _stopDownLoading = false;

        /// <summary>
        /// Gets or sets project
        /// </summary>
        public WindAnalystProject Project { get; set; }

        /// <summary>
        /// Gets or sets Down loading result
        /// </summary>
        public DownloadingState DownLoadingResult { get; set; }

        /// <summary>
        /// Read from the combo box on the UI thread before the worker starts, then read by the
        /// worker.
        /// </summary>
        AverageType avgType;

        /// <summary>
        /// Initializes a new instance of the LoadCloudDataDialog class
        /// </summary>
        public LoadCloudDataDialog()
        {
            InitializeComponent();
            // Idle makes SetButtonState show the Load button and a visible but disabled OK button.
            DownLoadingResult = DownloadingState.Idle;
            SetButtonState(DownLoadingResult);

            this.Loaded += new RoutedEventHandler(LoadCloudDataDialog_Loaded);
        }

        /// <summary>
        /// Sets the default cache folder to Data under the application base folder, creating it
        /// when missing, then shows either a greeting with the user name or a login prompt.
        /// </summary>
        void LoadCloudDataDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Path for the saving cached data
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Data");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            SavedPath = path;

            // Get login state
            WNDMX.MXProxy mx = new WNDMX.MXProxy();
            mx.ServiceURL = WindDataVisual.Properties.Settings.Default.CloudServer;

            // CheckIDInfo decides which text is shown; this proxy is not logged out here.
            if (mx.CheckIDInfo())
            {
                txtUserName.Text = string.Format("你好, {0}", mx.UserName);
            }
            else
            {
                txtUserName.Text = "需要您登录云端。";
            }
        }

        /// <summary>
        /// The saved path of the project
        /// </summary>
        public static readonly DependencyProperty SavedPathProperty =
            DependencyProperty.Register(
                "SavedPath",
                typeof(string),
                typeof(LoadCloudDataDialog),
                new PropertyMetadata(null));

        /// <summary>
        /// Gets or sets the saved path
        /// </summary>
        public string SavedPath
        {
            get { return (string)GetValue(SavedPathProperty); }
            set { SetValue(SavedPathProperty, value); }
        }


        /// <summary>
        /// Opens the login setup dialog with a fresh proxy and tells it whether the stored identity
        /// is already valid.
        /// </summary>
        private void btnSetupLogin_Click(object sender, RoutedEventArgs e)
        {
            WNDMX.LoginSetupDlg dlg = new WNDMX.LoginSetupDlg();
            WNDMX.MXProxy mx = new WNDMX.MXProxy();

            mx.ServiceURL = WindDataVisual.Properties.Settings.Default.CloudServer;
            dlg.MXClient = mx;

            if (mx.CheckIDInfo())
                dlg.InitReason = WNDMX.LoginResult.Success;
            else
                dlg.InitReason = WNDMX.LoginResult.LoginFailed;

            bool? result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true updates the greeting.
            if (result == true)
            {
                txtUserName.Text = string.Format("你好, {0}", mx.UserName);
            }

            // Logs out on every path, whatever the dialog returned; the worker later makes its own
            // connection.
            mx.Logout();
        }

        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            // While a download runs, the click only raises the stop flag; the worker checks it
            // once per record and once per averaging window.
            if (_isDowndLoading)
            {
                _stopDownLoading = true;
            }
            else
                OnProcessDownLoading();
        }

        /// <summary>
        /// Indexes 0 to 5 map to the averaging types in order; any other index, including -1 when
        /// nothing is selected, falls back to 5-second averages.
        /// </summary>
        AverageType GetAvgType()
        {
            if (cbxTypes.SelectedIndex == 0)
                return AverageType.Average5Second;
            else if (cbxTypes.SelectedIndex == 1)
                return AverageType.Average10Second;
            else if (cbxTypes.SelectedIndex == 2)
                return AverageType.Average1Minute;
            else if (cbxTypes.SelectedIndex == 3)
                return AverageType.Average10Minute;
            else if (cbxTypes.SelectedIndex == 4)
                return AverageType.Average1Hour;
            else if (cbxTypes.SelectedIndex == 5)
                return AverageType.Raw;
            else
                return AverageType.Average5Second;
        }

        /// <summary>
        /// Validates the inputs and captures control values on the UI thread, puts the controls
        /// into the downloading state, then starts the worker thread that does the network and file
        /// work.
        /// </summary>
        void OnProcessDownLoading()
        {
            DateTime dtBegin = new DateTime();
            DateTime dtEnd = new DateTime();

            avgType = GetAvgType();

            // Check input valid
            if (string.IsNullOrEmpty(tbxDevName.Text))
            {
                MessageBox.Show("请输入设备编号");
                tbxDevName.Focus();
                return;
            }
            // By-day mode covers the selected date through one day later.
            if (rbByDay.IsChecked == true)
            {
                if (dtpDate.SelectedDate == null)
                {
                    MessageBox.Show("请选择要下载的日期");
                    return;
                }
                dtBegin = dtpDate.SelectedDate.Value;
                dtEnd = dtBegin.AddDays(1);
            }
            if (rbByTimeRange.IsChecked == true)
            {
                if (dtpBegin.SelectedDateTime == null || dtpEnd.SelectedDateTime == null)
                {
                    MessageBox.Show("请选择时间段");
                    return;
                }

                dtBegin = dtpBegin.SelectedDateTime.Value;
                dtEnd = dtpEnd.SelectedDateTime.Value;
            }

            // Control values are copied into locals here because the worker thread must not read
            // WPF controls.
            string devName = tbxDevName.Text;
            
            _stopDownLoading = false;
            _isDowndLoading = true;

            btnLoad.Content = "停止";
            progressBar.Value = 0;
            btnOk.Visibility = Visibility.Hidden;

            // A null checkbox state counts as unchecked.
            bool specifiedDirectory = false;
            if (ckbEnableCache.IsChecked ?? false)
                specifiedDirectory = true;

            // SavedPath is a dependency property, which throws when read from another thread, so
            // it is copied here for the worker.
            string savedPath = SavedPath;

            // Create a thread to request cloud data
            Thread thread = new Thread(() =>
            {
                _mxProxy = new WNDMX.MXProxy();
                _mxProxy.ServiceURL = WindDataVisual.Properties.Settings.Default.CloudServer;

                AddMessage("===<< 开始下载云端数据 >>==");
                int total = 0;
                int finished = 0;
                try
                {
                    AddMessage("连接云端 ... ");
                    // Only Success continues to the device lookup; any other result goes to the
                    // failure branch.
                    WNDMX.LoginResult ret = _mxProxy.Connect();
                    if (ret == WNDMX.LoginResult.Success)
                    {
                        AddMessage("成功。 ");

                        // Access lidar get identity
                        AddMessage(string.Format("请求设备 < {0} > ... ", devName));
                        // A null device leads to the Failed result.
                        WNDMX.WCService.WDLidarInfo dev = _mxProxy.Client.AccessLidar(devName, 1);
                        if (dev != null)
                        {
                            AddMessage("成功。 ");


                            // A new project replaces any earlier one each time the device is
                            // found.
                            Project = new WindAnalystProject();
                            Project.SourceType = DataSourceType.CloudData;
                            Project.DevName = devName;
                            Project.DevID = dev.DevID;

                            Project.DataBeginTime = dtBegin;
                            Project.DataEndTime = dtEnd;

                            Project.AverageType = avgType;


                            // With caching on, the file lands in the chosen folder, named after
                            // the device and the two times as 12-digit yyyyMMddHHmm stamps; for
                            // device A1 that is A1_, the begin stamp, _, the end stamp, then .wdf.
                            // Otherwise the fixed name wcdftemp in the application folder is
                            // written over by each download.
                            if (specifiedDirectory)
                            {
                                Project.DataRoot = savedPath;
                                Project.RawDataFileName = string.Format("{0}_{1}_{2}.wdf", devName,
                                        dtBegin.ToString("yyyyMMddHHmm"), dtEnd.ToString("yyyyMMddHHmm"));
                            }
                            else
                            {
                                Project.DataRoot = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                                Project.RawDataFileName = "wcdftemp";
                            }

                            // BeginSaveRawData opens the raw save; EndSaveRawData is called after
                            // the loop and again in the finally block.
                            Project.WindDatas.Clear();
                            Project.BeginSaveRawData();

                            AddMessage("开始下载数据 ... ");
                            AddMessage("下载中 ... 0");

                            // Span of the request in seconds, used for progress: with a
                            // 3600-second span, a record acquired 900 seconds after the begin time
                            // shows 25%.
                            double ts = (dtEnd - dtBegin).TotalSeconds;

                            // Starts the query; ReadNextRealtimeWindData then returns one record
                            // per call and null when none are left.
                            _mxProxy.Client.BeginQueryRealtimeWindData(dtBegin, dtEnd);
                            List<WindDataBin> dataList = new List<WindDataBin>();
                            while (!_stopDownLoading)
                            {
                                WindDataBin windData = _mxProxy.Client.ReadNextRealtimeWindData();
                                if (windData == null)
                                {
                                    break;
                                }

                                // Every record is kept in memory for averaging; in Raw mode it
                                // also goes straight into WindDatas.
                                dataList.Add(windData);
                                Project.SaveRawData(windData);

                                if (avgType == AverageType.Raw)
                                {
                                    Project.WindDatas.Add(windData);
                                }
                                total++;

                                // UpdateMessage rewrites the last list line, so the count changes
                                // in place instead of adding a line per record.
                                UpdateMessage(string.Format("下载中 ... {0}", total));
                                NotifyProgress((windData.AcquiredTime - dtBegin).TotalSeconds / ts * 100);
                            }
                            // Basic info with the record count is saved before the raw save is
                            // closed.
                            Project.SaveBasicInfo(dtBegin, dtEnd, total);
                            Project.EndSaveRawData();

                            // 平均风时判断：除单次数据外其他平均值
                            if (avgType != AverageType.Raw)
                            {
                                // finished is still 0 here, so this line starts at zero and is
                                // then rewritten in place.
                                AddMessage(string.Format("加载析构数据 ... {0}", finished));

                                // With no records, averaging is skipped and WindDatas stays empty.
                                if (dataList.Count > 0)
                                {
                                    // Average if average found
                                    AvgTimeGennerator gennerator = new AvgTimeGennerator();
                                    // The generator yields window end times from the begin time in
                                    // steps of the chosen average; the loop stops once a window
                                    // end passes dtEnd.
                                    gennerator.AvgType = avgType;
                                    gennerator.StartTime = dtBegin;

                                    // Each window takes records with times after dtLast and up to
                                    // dt, so a record exactly on a boundary falls in the window
                                    // that ends there and in no other window.
                                    DateTime dtLast = dtBegin;
                                    WindDataAvgGennerator avgGenerator = new WindDataAvgGennerator();
                                    for (DateTime dt = gennerator.Current; dt <= dtEnd; dt = gennerator.Next)
                                    {
                                        if (_stopDownLoading)
                                        {
                                            break;
                                        }
                                        // Clear to prepare caculating
                                        avgGenerator.ClearToCaculating();
                                        // The query runs only when the foreach below walks it,
                                        // scanning the whole list for each window and converting
                                        // each binary payload to a raw data array.
                                        IEnumerable<WindData> windDatas = from w in dataList
                                                                          where w.AcquiredTime > dtLast && w.AcquiredTime <= dt
                                                                          orderby w.AcquiredTime
                                                                          select new WindData()
                                                                          {
                                                                              AcquiredTime = w.AcquiredTime,
                                                                              Datas = WindDataHelper.ToWindRawDataArray(w.Data),
                                                                              Location = w.Location
                                                                          };
                                        
                                        // Ends up as the location of the last record in the
                                        // window, or null when the window is empty.
                                        GeoLocation location = null;
                                        foreach (WindData data in windDatas)
                                        {
                                            avgGenerator.Add(data);
                                            location = data.Location;
                                        }

                                        // A null result adds no bin and does not raise the
                                        // finished count.
                                        PointWindData[] datas = avgGenerator.Generate(dt);
                                        if (datas != null)
                                        {
                                            List<WindRawData> rs = new List<WindRawData>();
                                            foreach (var d in datas)
                                            {
                                                 // Each averaged point becomes one raw data entry,
                                                 // with its height stored as Range.
                                                 WindRawData data = new WindRawData()
                                                {
                                                    // Time is not needed later, it can be extracted from binary data;
                                                    Range = d.Height,
                                                    WindSpeed = d.WindSpeed,
                                                    WindDirection = d.WindDirection,
                                                    VerticalAirFlow = d.VerticalWindSpeed,
                                                    WindSNR = d.WindSNR
                                                };
                                                rs.Add(data);
                                            }

                                            // The averaged bin is stamped with the window's end
                                            // time.
                                            WindDataBin item = new WindDataBin()
                                            {
                                                AcquiredTime = dt,
                                                Data = WindDataHelper.ToBinary(rs.ToArray()),
                                                Location = location
                                            };
                                            Project.WindDatas.Add(item);

                                            finished++;
                                            UpdateMessage(string.Format("加载析构数据 ... {0}", finished));
                                        }

                                        dtLast = dt;
                                    }
                                }

                            }



                            // No records gives NoData even after a stop; otherwise a stop raised
                            // during download or averaging gives NotCompleted.
                            if (total == 0)
                            {
                                AddMessage("完成，没有数据！");
                                DownLoadingResult = DownloadingState.NoData;
                            }
                            else
                            {
                                if (_stopDownLoading)
                                {
                                    AddMessage("下载被中止，数据没有完全下载！");
                                    DownLoadingResult = DownloadingState.NotCompleted;
                                }
                                else
                                {
                                    AddMessage("完成。");
                                    DownLoadingResult = DownloadingState.Success;
                                }
                            }

                            // Progress is forced to 100% whatever the last record's time was.
                            NotifyProgress(100);

                        }
                        else
                        {
                            AddMessage("失败，设备不存在！");
                            DownLoadingResult = DownloadingState.Failed;
                        }
                    }
                    else
                    {
                        // Only timeout and login failures add a message; any other result still
                        // ends as Failed.
                        switch (ret)
                        {
                            case WNDMX.LoginResult.Timeout:
                                AddMessage("失败，网络超时。 ");
                                break;
                            case WNDMX.LoginResult.NotLoggedIn:
                            case WNDMX.LoginResult.LoginFailed:
                                AddMessage("登录失败，请检查用户名和密码。 ");
                                break;
                        }

                        DownLoadingResult = DownloadingState.Failed;
                    }

                }
                catch (Exception ex)
                {
                    // The record count decides whether an exception counts as a failed or a
                    // partial download.
                    if (total == 0)
                    {
                        AddMessage("发生了异常，下载失败！");
                        DownLoadingResult = DownloadingState.Failed;
                    }
                    else
                    {
                        AddMessage("发生了异常，数据没有完全下载！");
                        DownLoadingResult = DownloadingState.NotCompleted;
                    }

                    AddMessage(ex.ToString());
                }
                finally
                {
                    // Closing the file and logging out are wrapped so that an error here cannot
                    // skip the end message or the button reset.
                    try
                    {
                        if (Project != null)
                            Project.EndSaveRawData();
                        _mxProxy.Logout();
                    }
                    catch
                    {
                    }

                    AddMessage("===<< 结束 >>==");

                    // Restores the buttons from the final result; this runs on the worker, so
                    // SetButtonState queues the change on the UI thread.
                    SetButtonState(DownLoadingResult);
                }

                // Cleared only after the buttons are reset, as the last step of the worker.
                _isDowndLoading = false;
            });
            thread.Start();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true reports success to the code that opened this window
            // with ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Idle, Failed, NoData and NotCompleted show Load with a disabled OK; only Success enables
        /// OK. A state not listed leaves the buttons unchanged. Updates are queued, so this is safe
        /// to call from the worker.
        /// </summary>
        void SetButtonState(DownloadingState state)
        {
            switch (state)
            {
                case DownloadingState.Idle:
                case DownloadingState.Failed:
                case DownloadingState.NoData:
                case DownloadingState.NotCompleted:
                    dialog.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            btnLoad.Content = "加载";
                            btnLoad.Visibility = System.Windows.Visibility.Visible;
                            btnOk.Visibility = System.Windows.Visibility.Visible;
                            btnOk.IsEnabled = false;
                        }));
                    break;
                case DownloadingState.Success:
                    dialog.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                btnLoad.Content = "加载";
                                btnLoad.Visibility = System.Windows.Visibility.Visible;
                                btnOk.Visibility = System.Windows.Visibility.Visible;
                                btnOk.IsEnabled = true;
                            }));
                    break;
            }
        }

        /// <summary>
        /// Appends a line stamped with the short local time and scrolls it into view; queued calls
        /// run in the order they were made.
        /// </summary>
        void AddMessage(string msg)
        {
            dialog.Dispatcher.BeginInvoke((Action)(() =>
            {
                lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                lstInfo.ScrollIntoView(lstInfo.Items[lstInfo.Items.Count - 1]);
            }));
        }

        /// <summary>
        /// Rewrites the last line, or adds one when the list is empty, so a counter keeps updating
        /// the same line.
        /// </summary>
        void UpdateMessage(string msg)
        {
            dialog.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (lstInfo.Items.Count == 0)
                    lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                else
                    lstInfo.Items[lstInfo.Items.Count - 1] = string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg);
            }));
        }

        /// <summary>
        /// count is a percentage; F0 rounds it to a whole number, so 24.6 shows as 25%.
        /// </summary>
        void NotifyProgress(double count)
        {
            dialog.Dispatcher.BeginInvoke((Action)(() =>
            {
                progressBar.Value = count;
                tbxProgress.Text = string.Format("{0:F0}%", count);
            }));
        }

        /// <summary>
        /// The WinForms folder browser opens at the current SavedPath; cancelling keeps the old
        /// path.
        /// </summary>
        private void btnFindFile_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = SavedPath;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SavedPath = dialog.SelectedPath;
            }
        }
    }
}
