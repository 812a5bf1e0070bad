/*
 * Downloads wind data from a device through a WND3000Proxy connection and builds a
 * WindAnalystProject from it, optionally averaged into time windows. A click on the load button
 * first checks the device name and time range on the UI thread and copies the inputs into locals.
 * It then starts a worker thread, which connects, passes each received bin to Project.SaveRawData,
 * keeps every bin in memory for averaging, and finally sets DownLoadingResult. The worker never
 * touches controls directly: AddMessage, UpdateMessage, NotifyProgress and SetButtonState each
 * queue their work on the Dispatcher. A stop request reaches the worker through the volatile
 * _stopDownLoading flag, which both worker loops check on each pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Threading;
using WindCache.DataFile;
using System.Diagnostics;
using System.IO;
using Wind.Data;
using WindDataVisual.Properties;
using WND3000.Client;
using WNDMX;
using WindDataLoader;
using LidarWare.Tools;
using WNDDAU.Data;
using WindUI.Common;
using System.Data.Linq;
namespace WindDataVisual
{
    public partial class LoadDevDataDialog : Window
    {
        /// <summary>
        /// Set from the combo box on the UI thread before the worker starts, so the worker reads a
        /// fixed value instead of the control.
        /// </summary>
        AverageType avgType;
        private WND3000Proxy _client = null;

        /// <summary>
        /// Decides whether the load button starts a download or asks the running one to stop. It is
        /// set on the UI thread just before the worker starts and cleared by the worker at its very
        /// end.
        /// </summary>
        private bool _isDowndLoading = false;
        /// <summary>
        /// Written by the UI thread and polled by the worker in both the download loop and the
        /// averaging loop. It is volatile so that each check sees the latest write rather than a
        /// cached value.
        /// </summary>
        private volatile bool _stopDownLoading = false;

        /// <summary>
        /// Replaced with a new instance by the worker each time a connection succeeds. A caller
        /// should read it only after the dialog returns true.
        /// </summary>
        public WindAnalystProject Project { get; set; }

        /// <summary>
        /// Written by the worker, then passed to SetButtonState. Only Success enables the OK
        /// button.
        /// </summary>
        public DownloadingState DownLoadingResult { get; set; }

        /// <summary>
        /// A dependency property, so it can be bound, but reading it is tied to the UI thread. That
        /// is why OnProcessDownLoading copies it into a local before starting the worker.
        /// </summary>
        public static readonly DependencyProperty SavedPathProperty =
                        DependencyProperty.Register("SavedPath", typeof(string), typeof(LoadDevDataDialog), new PropertyMetadata(null));


        public string SavedPath
        {
            get { return (string)GetValue(SavedPathProperty); }
            set { SetValue(SavedPathProperty, value); }
        }

        /// <summary>
        /// Starting in the Idle state shows the OK button but disables it until a download
        /// succeeds.
        /// </summary>
        public LoadDevDataDialog()
        {
            InitializeComponent();
            _client = new WND3000Proxy();

            DownLoadingResult = DownloadingState.Idle;
            SetButtonState(DownLoadingResult);

            this.Loaded += new RoutedEventHandler(LoadDevDataDialog_Loaded);

        }

        /// <summary>
        /// Creates a "Data" folder under the application base if it is missing and uses it as the
        /// default save folder.
        /// </summary>
        void LoadDevDataDialog_Loaded(object sender, RoutedEventArgs e)
        {
            string dirPath = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Data");
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);

            SavedPath = dirPath;
        }

        /// <summary>
        /// One button serves for both start and stop. While a download runs, a click only raises
        /// the stop flag, and the worker ends at its next loop check.
        /// </summary>
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            if (_isDowndLoading)
            {
                _stopDownLoading = true;
            }
            else
                OnProcessDownLoading();
        }

        /// <summary>
        /// Maps combo positions 0 to 5 onto average types. Any other index, including -1 when
        /// nothing is selected, falls back to one-second averages.
        /// </summary>
        private AverageType GetAvgType()
        {
            if (cbxTypes.SelectedIndex == 0) return AverageType.Average1Second;
            else if (cbxTypes.SelectedIndex == 1) return AverageType.Average10Second;
            else if (cbxTypes.SelectedIndex == 2) return AverageType.Average1Minute;
            else if (cbxTypes.SelectedIndex == 3) return AverageType.Average5Minute;
            else if (cbxTypes.SelectedIndex == 4) return AverageType.Average10Minute;
            else if (cbxTypes.SelectedIndex == 5) return AverageType.Raw;
            return AverageType.Average1Second;
        }

        /// <summary>
        /// Every validation failure returns before any state changes, so a rejected click leaves
        /// the dialog idle.
        /// </summary>
        private void OnProcessDownLoading()
        {
            // If neither radio button is checked, both bounds stay default(DateTime) and the query
            // runs with that empty range.
            DateTime dtBegin = new DateTime();
            DateTime dtEnd = new DateTime();
            this.avgType = GetAvgType();

            if (string.IsNullOrEmpty(tbxDevName.Text))
            {
                MessageBox.Show("请输入设备编号");
                tbxDevName.Focus();
                return;
            }

            if (rbByDay.IsChecked == true)
            {
                if (dtpDate.SelectedDate == null)
                {
                    MessageBox.Show("请选择要下载的日期");
                    return;
                }
                dtBegin = dtpDate.SelectedDate.Value;
                // A by-day request covers the selected date up to the same time on the next day.
                dtEnd = dtBegin.AddDays(1);
            }

            if (rbByTimeRange.IsChecked == true)
            {
                if ((dtpBegin.SelectedDateTime == null) || (dtpEnd.SelectedDateTime == null))
                {
                    MessageBox.Show("请选择时间段");
                    return;
                }

                dtBegin = dtpBegin.SelectedDateTime.Value;
                dtEnd = dtpEnd.SelectedDateTime.Value;
            }

            // The worker reads only these locals and fields, never the controls, because WPF
            // controls may be read only on their own thread.
            string devName = tbxDevName.Text;
            _stopDownLoading = false;
            _isDowndLoading = true;
            btnLoad.Content = "停止";
            progressBar.Value = 0;
            btnOk.Visibility = System.Windows.Visibility.Hidden;

            // The entered device name is saved to the settings on every start, whether or not the
            // connection later succeeds.
            Settings.Default.TerminalAddress = devName;
            Settings.Default.Save();

            bool specifiedDirectory = false;
            if (ckbEnableCache.IsChecked ?? false)
                specifiedDirectory = true;

            string savedPath = SavedPath;

            var thread = new Thread(() =>
            {
                WDLidarInfo info = null;
                AddMessage("===<< 开始下载设备数据 >>==");

                int count = 0;
                int countCal = 0;
                try
                {
                    try
                    {
                        AddMessage(string.Format("请求设备 < {0} > ... ", devName));
                        // An exception is only logged here, so info stays null and the flow falls
                        // through to the Failed branch below, not to the outer catch.
                        info = _client.Connect(devName, 34563);

                    }
                    catch (Exception ex)
                    {
                        AddMessage(string.Format("Wind Proxy Connect throw an exception... \r\n{0} \r\n{1}", ex.Message, ex.StackTrace));
                    }

                    if (info != null)
                    {
                        AddMessage("成功。 ");

                        Project = new WindAnalystProject();

                        Project.SourceType = DataSourceType.Device;
                        Project.DevName = devName;
                        Project.DevID = info.DevID;
                        Project.DataBeginTime = dtBegin;
                        Project.DataEndTime = dtEnd;
                        Project.AverageType = this.avgType;
                        // With the cache box checked, the raw file goes into the chosen folder and
                        // is named from the device and the begin and end times formatted as
                        // yyyyMMddHHmm. Otherwise it uses the fixed name "wcdftemp" in the
                        // application base.
                        if (specifiedDirectory)
                        {
                            Project.DataRoot = savedPath;
                            Project.RawDataFileName = string.Format("{0}_{1}_{2}.wdf", devName, dtBegin.ToString("yyyyMMddHHmm"), dtEnd.ToString("yyyyMMddHHmm"));

                        }
                        else
                        {
                            Project.DataRoot = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                            Project.RawDataFileName = "wcdftemp";
                        }

                        Project.WindDatas.Clear();
                        Project.BeginSaveRawData();
                        AddMessage("开始下载数据 ... ");
                        // This placeholder line is the one that UpdateMessage rewrites with the
                        // running count. Queued dispatcher calls run in order, so the rewrite
                        // always lands on it.
                        AddMessage("下载中 ... 0");

                        // Used as the denominator for progress: each bin's offset from dtBegin
                        // divided by the total span.
                        var totalSeconds = (dtEnd - dtBegin).TotalSeconds;

                        _client.BeginQueryWindData(dtBegin, dtEnd);
                        // Every received bin is kept here, even in raw mode, so that averaging can
                        // run after the stream ends.
                        List<WindDataBin> cachedByMem = new List<WindDataBin>();
                        // The loop ends when the proxy returns null or when a stop is requested.
                        while (!_stopDownLoading)
                        {
                            WindDataBin wd = _client.ReadNextRealtimeWindData();
                            if (wd == null)
                            {
                                break;
                            }

                            cachedByMem.Add(wd);

                            Project.SaveRawData(wd);
                            if (avgType == AverageType.Raw)
                            {
                                // In raw mode the received bins themselves become the project
                                // data. No averaging follows.
                                Project.WindDatas.Add(wd);
                            }

                            count++;
                            UpdateMessage(string.Format("下载中 ... {0}", count));

                            // For a one-day range (86400 s), a bin acquired six hours after
                            // dtBegin gives 21600 / 86400 × 100 = 25%.
                            NotifyProgress((wd.AcquiredTime - dtBegin).TotalSeconds / totalSeconds * 100);                           

                        }
                        Project.SaveBasicInfo(dtBegin, dtEnd, count);
                        Project.EndSaveRawData();
                        // Averaging runs only after the download has finished, working from
                        // cachedByMem rather than from the saved file.
                        if (avgType != AverageType.Raw)
                        {
                            AddMessage(string.Format("加载析构数据 ... {0}", countCal));
                            if (cachedByMem.Count != 0)
                            {
                                AvgTimeGennerator avgGen = new AvgTimeGennerator();
                                avgGen.AvgType = avgType;
                                avgGen.StartTime = dtBegin;
                                // dtLast is the exclusive start of the current window. Because the
                                // comparison below is strict, a bin stamped exactly at dtBegin
                                // falls into no window.
                                DateTime dtLast = dtBegin;
                                {
                                    WindDataAvgGennerator avgDataGen = new WindDataAvgGennerator();
                                    // Each pass takes the window end from avgGen and averages the
                                    // bins in the window from dtLast, exclusive, to dt, inclusive.
                                    // With window ends t1 and t2, for example, the first window
                                    // takes the bins after dtBegin up to t1, and the second takes
                                    // those after t1 up to t2.
                                    for (DateTime dt = avgGen.Current; dt <= dtEnd; dt = avgGen.Next)
                                    {
                                        if (_stopDownLoading)
                                        {
                                            break;
                                        }
                                        // The reset is required because Generate divides its sums
                                        // in place. Without it, each window would carry the
                                        // previous window's values.
                                        avgDataGen.ClearToCaculating();
                                        var ws = (from w in cachedByMem
                                                  where (w.AcquiredTime > dtLast) && (w.AcquiredTime <= dt)
                                                  orderby w.AcquiredTime
                                                  select new WindData
                                                  {
                                                      AcquiredTime = w.AcquiredTime,
                                                      Datas = WindDataHelper.ToWindRawDataArray(w.Data),
                                                      Location = w.Location
                                                  }
                                                );
                                        // Keeps the location of the latest bin in the window,
                                        // since the query sorts by time. It stays null for an
                                        // empty window.
                                        GeoLocation lastLocation = null;
                                        foreach (var d in ws)
                                        {
                                            avgDataGen.Add(d);
                                            lastLocation = d.Location;
                                        }

                                        // Generate returns null when the window held no bins. In
                                        // that case no averaged bin is produced, and countCal
                                        // counts only the windows that had data.
                                        var pointWindDatas = avgDataGen.Generate(dt);
                                        if (pointWindDatas != null)
                                        {
                                            List<WindRawData> wdatas = new List<WindRawData>();
                                            foreach (var wd in pointWindDatas)
                                            {
                                                // Converts each height's averaged values back into
                                                // the raw per-range form so they can be packed into
                                                // a WindDataBin like the downloaded ones.
                                                var wrawData = new WindRawData
                                                {
                                                    Range = wd.Height,
                                                    WindSpeed = wd.WindSpeed,
                                                    WindDirection = wd.WindDirection,
                                                    VerticalAirFlow = wd.VerticalWindSpeed,
                                                    WindSNR = wd.WindSNR
                                                };
                                                wdatas.Add(wrawData);
                                            }

                                            // The averaged bin is stamped with the window's end
                                            // time, not with any sample time.
                                            WindDataBin wdBin = new WindDataBin
                                            {
                                                AcquiredTime = dt,
                                                Data = WindDataHelper.ToBinary(wdatas.ToArray()),
                                                Location = lastLocation
                                            };
                                            Project.WindDatas.Add(wdBin);
                                            countCal++;
                                            UpdateMessage(string.Format("加载析构数据 ... {0}", countCal));

                                        }
                                        // Advancing dtLast even for empty windows keeps the
                                        // windows back to back without overlap.
                                        dtLast = dt;
                                    }
                                }
                            }
                        }
                        // count is the number of downloaded bins, not averaged ones. A stop raised
                        // during averaging therefore still reports NotCompleted as long as some
                        // bins arrived.
                        if (count == 0)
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
                        NotifyProgress(100);
                    }
                    else
                    {
                        AddMessage("连接设备未成功，请检查网络！");
                        DownLoadingResult = DownloadingState.Failed;
                    }

                }
                catch (Exception ex)
                {
                    // count tells the two outcomes apart: an exception before any bin arrived is
                    // Failed, and one after some bins arrived is NotCompleted.
                    if (count == 0)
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
                    // Any error from closing the raw data or from disconnecting is swallowed, so
                    // the closing log line and the button reset are still queued.
                    try
                    {
                        if (Project != null)
                            Project.EndSaveRawData();
                        _client.Disconnect();
                    }
                    catch { }

                    AddMessage("===<< 结束 >>==");
                    SetButtonState(DownLoadingResult);
                }

                // Cleared last, so the next click can start a new download only after the button
                // reset has been queued.
                _isDowndLoading = false;

            });
            thread.Start();
        }


        /// <summary>
        /// Enabled only by SetButtonState on Success, so a true DialogResult means Project holds a
        /// completed download.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Works by Dispatcher.BeginInvoke, so both the constructor and the worker thread can call
        /// it. All the non-success states look the same except that OK stays disabled.
        /// </summary>
        private void SetButtonState(DownloadingState state)
        {
            switch (state)
            {
                case DownloadingState.Idle:
                case DownloadingState.NoData:
                case DownloadingState.NotCompleted:
                case DownloadingState.Failed:
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnLoad.Content = "加载";
                        btnLoad.Visibility = System.Windows.Visibility.Visible;
                        btnOk.Visibility = System.Windows.Visibility.Visible;
                        btnOk.IsEnabled = false;
                    }));
                    break;
                case DownloadingState.Success:
                    Dispatcher.BeginInvoke(new Action(() =>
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
        /// Each entry is prefixed with the current short time, and the list scrolls so the newest
        /// entry is visible.
        /// </summary>
        private void AddMessage(string msg)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                    lstInfo.ScrollIntoView(lstInfo.Items[lstInfo.Items.Count - 1]);
                }));
        }

        /// <summary>
        /// Replaces the last list entry instead of adding one, so a running counter stays on a
        /// single line. It adds an entry only when the list is empty.
        /// </summary>
        private void UpdateMessage(string msg)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (lstInfo.Items.Count == 0)
                        lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                    else
                        lstInfo.Items[lstInfo.Items.Count - 1] = string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg);
                }));

        }

        /// <summary>
        /// The value is a percentage. The text shows it rounded to a whole number with F0, for
        /// example 24.6 is shown as "25%".
        /// </summary>
        private void NotifyProgress(double count)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                progressBar.Value = count;
                tbxProgress.Text = string.Format("{0:F0}%", count);
            }));
        }

        /// <summary>
        /// Uses the Windows Forms folder browser, opened at the current SavedPath. Cancelling
        /// leaves the path unchanged.
        /// </summary>
        private void btnFindFile_Click(object sender, RoutedEventArgs e)
        {

            var fdia = new System.Windows.Forms.FolderBrowserDialog();
            fdia.SelectedPath = SavedPath;
            if (fdia.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SavedPath = fdia.SelectedPath;
            }
        }
    }
}
