/*
 * Lets the user pick a wind-profile data file (*.wdf, opened as a SQL Server Compact database),
 * checks it in the background, and loads the records of a chosen day or time range into a new
 * WindAnalystProject. Checking runs on a BackgroundWorker and loading on its own thread, and both
 * reach controls only through Dispatcher.BeginInvoke, via AddMessage, UpdateMessage,
 * NotifyProgress and SetButtonState. The Load button starts a load, or, while one runs, sets a
 * stop flag that the loading loop polls. Depending on the averaging type chosen in cbxTypes,
 * records are copied one by one or grouped into intervals and averaged. The outcome is left in
 * DownLoadingResult and Project, and OK is enabled only after a successful load, so a caller
 * should read them only when DialogResult is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LidarWare.Tools;

using LidarWare.Controls.WPF;

using Wind.Data;

using WindDataLoader;
using WindCache.DataFile;

namespace WindDataVisual
{
    /// <summary>
    /// LoadDataFileDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoadDataFileDialog : Window
    {
        /// <summary>
        /// Path of the selected file, set when a file is browsed and again from the text box when a
        /// load starts, so typed paths are used too.
        /// </summary>
        private string _dataFileName;

        /// <summary>
        /// Kept in step with the combo box by cbxTypes_SelectionChanged and read by the loading
        /// thread, which captures the value in force when the load began its averaging branch.
        /// </summary>
        private AverageType Average_Type;

        /// <summary>
        /// Replaced with a new project only when the file has a Basic_Info row; otherwise it keeps
        /// its previous value.
        /// </summary>
        public WindAnalystProject Project { get; set; }

        /// <summary>
        /// Written by the loading thread; SetButtonState turns it into button states, and only
        /// Success enables OK.
        /// </summary>
        public DownloadingState DownLoadingResult { get; set; }

        /// <summary>
        /// True from the moment a load starts until the loading thread's finally block runs;
        /// btnLoad_Click uses it to decide between starting and stopping.
        /// </summary>
        private bool _isDowndLoading = false;
        /// <summary>
        /// Set by the UI thread and polled by the loading thread, so it is volatile to make the
        /// change visible across threads without a lock.
        /// </summary>
        private volatile bool _stopDownLoading = false;

        /// <summary>
        /// The handler is attached after InitializeComponent, so any initial selection made while
        /// the XAML loads raises no event; that is why the averaging type is read once explicitly
        /// here.
        /// </summary>
        public LoadDataFileDialog()
        {
            InitializeComponent();
            cbxTypes.SelectionChanged += new SelectionChangedEventHandler(cbxTypes_SelectionChanged);
            Average_Type = GetAvgType();
            DownLoadingResult = DownloadingState.Idle;
            SetButtonState(DownLoadingResult);
        }

        /// <summary>
        /// One button does both jobs: while a load runs it only asks the loop to stop, and the loop
        /// ends at its next check rather than at once.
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
        /// Choosing a file starts an immediate validation; cancelling the dialog leaves the current
        /// path and state unchanged.
        /// </summary>
        private void btnFindFile_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Filter = "风廓线数据文件|*.wdf";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.txtFileName.Text = dialog.FileName;
                _dataFileName = txtFileName.Text;
                CheckDataFile();
            }
        }

        /// <summary>
        /// Validates the file without blocking the UI: the worker opens the database, requires a
        /// Basic_Info row and shows its Data_count in tbxComment. Controls are disabled at the
        /// start and re-enabled at the end; if DoWork throws (unreadable file, or more than one
        /// Basic_Info row making SingleOrDefault throw), the completed handler shows the error and
        /// re-enables them instead.
        /// </summary>
        private void CheckDataFile()
        {
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();

            worker.DoWork += new System.ComponentModel.DoWorkEventHandler((sender, obj) =>
            {
                // DoWork runs on a pool thread, so every control change is queued to the
                // dispatcher.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnOpenFile.IsEnabled = false;
                    cbxTypes.IsEnabled = false;
                    btnLoad.IsEnabled = false;
                    infoBoardFromFile.State = InfoBoardState.Running;
                    infoBoardFromFile.Infomation = "验证文件 ... ";
                }));

                // Same connection settings as the loading thread uses, so a file that passes here
                // is opened the same way when loaded.
                System.Data.SqlServerCe.SqlCeConnectionStringBuilder sb = new System.Data.SqlServerCe.SqlCeConnectionStringBuilder();
                sb.TempFileMaxSize = 1024;
                sb.MaxDatabaseSize = 1024;
                sb.DataSource = _dataFileName;

                using (var conn = new System.Data.SqlServerCe.SqlCeConnection(sb.ConnectionString))
                {
                    using (var dataFile = new WindCacheDataFile(conn))
                    {
                        // SingleOrDefault gives null for an empty table, which is treated as an
                        // invalid file, and throws when there is more than one row.
                        Basic_Info dataInfo = dataFile.Basic_Info.SingleOrDefault();

                        if (dataInfo != null)
                        { 
                            //获取时间段
                            DateTime[] days =  dataFile.Wind_Data.Select(data=>data.Acq_time.Date).Distinct().ToArray();
                            int dayCount = days.Count();
                            DateTime minDay = days.FirstOrDefault();
                            DateTime maxDay = days.LastOrDefault();

                            // The success message only reports the record count from Basic_Info;
                            // the day range computed above is not displayed.
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                this.tbxComment.Text = dataInfo.Data_count.ToString();

                                infoBoardFromFile.State = InfoBoardState.Success;
                                infoBoardFromFile.Infomation = "验证通过，可以加载";
                            }));
                        }
                        else
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                infoBoardFromFile.State = InfoBoardState.Error;
                                infoBoardFromFile.Infomation = "不是有效的数据文件，请重新选择文件";
                            }));
                        }
                    }
                }

                // Reached only when DoWork does not throw; the exception path re-enables the same
                // three controls in RunWorkerCompleted.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnOpenFile.IsEnabled = true;
                    cbxTypes.IsEnabled = true;
                    btnLoad.IsEnabled = true;
                }));
            });
            // The worker was created on the UI thread, so this handler runs there and may touch
            // controls directly.
            worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler((sender, obj) =>
            {
                if (obj.Error != null)
                {
                    infoBoardFromFile.State = InfoBoardState.Error;
                    infoBoardFromFile.Infomation = "不是有效的数据文件，请重新选择文件";
                    btnOpenFile.IsEnabled = true;
                    cbxTypes.IsEnabled = true;
                    btnLoad.IsEnabled = true;
                }
            });
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Validates the chosen range and file on the UI thread, then loads on a separate thread.
        /// By day the range is the selected date through the next midnight, e.g. 5 March gives 5
        /// March 00:00 to 6 March 00:00; by time range the two pickers are used as given. If
        /// neither option is checked, both bounds stay at their default value.
        /// </summary>
        private void OnProcessDownLoading()
        {
            DateTime dtBegin = new DateTime();
            DateTime dtEnd = new DateTime();
            if (rbByDay.IsChecked == true)
            {
                if (!dtpDate.SelectedDate.HasValue)
                {
                    MessageBox.Show("请选择要下载的日期");
                    return;
                }

                dtBegin = dtpDate.SelectedDate.Value;
                dtEnd = dtBegin.AddDays(1);
            }

            if (rbByTimeRange.IsChecked == true)
            {
                if (!dtpBegin.SelectedDateTime.HasValue
                    || !dtpEnd.SelectedDateTime.HasValue)
                {
                    MessageBox.Show("请选择时间段");
                    return;
                }

                dtBegin = dtpBegin.SelectedDateTime.Value;
                dtEnd = dtpEnd.SelectedDateTime.Value;
            }

            // Checked after the range, so a missing date is reported before a missing file.
            if (string.IsNullOrEmpty(txtFileName.Text))
            {
                MessageBox.Show("请选择要导入的数据文件");
                this.txtFileName.Focus();
                return;
            }

            if (!System.IO.File.Exists(txtFileName.Text))
            {
                MessageBox.Show("要导入的文件不存在");
                this.txtFileName.Focus();
                return;
            }

            // Flags are reset before the thread starts so a stop request left over from the
            // previous run cannot end this one immediately.
            _dataFileName = txtFileName.Text;
            _stopDownLoading = false;
            _isDowndLoading = true;
            btnLoad.Content = "停止";
            progressBar.Value = 0.0;

            // OK stays hidden during loading; SetButtonState shows it again when the run ends.
            btnOk.Visibility = System.Windows.Visibility.Hidden;

            // A plain foreground thread; every UI change from here goes through the dispatcher
            // helpers.
            System.Threading.Thread loadingThread =
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        AddMessage("===<< 开始加载风廓线雷达数据 >>==");

                        int count = 0;
                        //打开数据文件
                        System.Data.SqlServerCe.SqlCeConnectionStringBuilder sb = new System.Data.SqlServerCe.SqlCeConnectionStringBuilder();
                        sb.TempFileMaxSize = 1024;
                        sb.MaxDatabaseSize = 1024;
                        sb.DataSource = _dataFileName;

                        System.Data.SqlServerCe.SqlCeConnection conn = new System.Data.SqlServerCe.SqlCeConnection();
                        conn.ConnectionString = sb.ConnectionString;

                        using (var dataFile = new WindCacheDataFile(conn))
                        {
                            // A file without exactly one Basic_Info row does not produce a
                            // project; an empty table leads to the Failed branch and several rows
                            // throw into the catch block.
                            Basic_Info dataInfo = dataFile.Basic_Info.SingleOrDefault();

                            if (dataInfo != null)
                            {
                                //获取文件信息
                                System.IO.FileInfo fileInfo = new System.IO.FileInfo(_dataFileName);
                                Project = new WindAnalystProject();
                                Project.SourceType = DataSourceType.DataFile;
                                Project.DataRoot = fileInfo.DirectoryName;
                                Project.RawDataFileName = fileInfo.Name;
                                Project.DataBeginTime = dtBegin;
                                Project.DataEndTime = dtEnd;
                                Project.AverageType = Average_Type;

                                
                                // Only IgnoreSignal copies stored records unchanged; every other
                                // type, including Raw, goes through the interval-averaging branch.
                                if (Average_Type == AverageType.IgnoreSignal)
                                {
                                    // Both bounds are inclusive here, so a record stamped exactly
                                    // at the end time is loaded.
                                    var raws = from raw in dataFile.Wind_Data
                                               where raw.Acq_time >= dtBegin && raw.Acq_time <= dtEnd
                                               orderby raw.Acq_time
                                               select raw;


                                    AddMessage("开始加载风廓线数据 ... ");
                                    // This line is the one UpdateMessage keeps overwriting with
                                    // the running count.
                                    AddMessage("加载中 ... 0");

                                    double totalSeconds = (dtEnd - dtBegin).TotalSeconds;

                                    foreach (var raw in raws)
                                    {
                                        // Checked before each record, so a stop keeps every record
                                        // already added.
                                        if (_stopDownLoading)
                                        {
                                            break;
                                        }

                                        // A location is built only when latitude is present;
                                        // otherwise it stays null. The record's stored data bytes
                                        // are passed through as they are.
                                        WindDataBin data = new WindDataBin()
                                        {
                                            AcquiredTime = raw.Acq_time,
                                            NumberOfDoors = raw.Door_length,

                                            Location = raw.Latitude.HasValue ? new GeoLocation(raw.Longitude.Value, raw.Latitude.Value, raw.Altitude.Value) : null,

                                            Heading = raw.Heading,
                                            Pitch = raw.Pitch,
                                            Data = raw.Data,
                                        };

                                        Project.WindDatas.Add(data);
                                        count++;
                                        UpdateMessage(string.Format("加载中 ... {0}", count));
                                        // Progress covers 30% to 60% by the record's position in
                                        // time: for a one-day range (86400 s), a record at 12:00
                                        // gives 30 + 43200 / 86400 * 30 = 45.0.
                                        NotifyProgress(30.0 + (data.AcquiredTime - dtBegin).TotalSeconds / totalSeconds * 30.0);
                                    }
                                }
                                else
                                {
                                    // The time generator yields interval end points starting from
                                    // dtBegin for the chosen averaging type; each pass averages
                                    // the records in (dtLast, dt].
                                    AvgTimeGennerator gennerator = new AvgTimeGennerator();
                                    gennerator.AvgType = Average_Type;
                                    gennerator.StartTime = dtBegin;
                                    DateTime dtLast = dtBegin;

                                    WindDataAvgGennerator dataGennerator = new WindDataAvgGennerator();
                                    AddMessage("加载中 ... 0");

                                    double totalSeconds = (dtEnd - dtBegin).TotalSeconds;
                                    // The loop runs while the next end point is at or before
                                    // dtEnd, so the last interval never reaches past the range.
                                    for (DateTime dt = gennerator.Current; dt <= dtEnd; dt = gennerator.Next)
                                    {
                                        if (_stopDownLoading)
                                        {
                                            break;
                                        }
                                        dataGennerator.ClearToCaculating();
                                        // The lower bound is exclusive and the upper inclusive, so
                                        // a record on a boundary falls into exactly one interval;
                                        // this also means a record stamped exactly at dtBegin is
                                        // never read.
                                        var raws = from w in dataFile.Wind_Data
                                                   where w.Acq_time > dtLast && w.Acq_time <= dt
                                                   orderby w.Acq_time
                                                   select w;

                                        // Records without longitude get a (0, 0, 0) location so
                                        // the averager always receives one.
                                        var datas = from w in raws
                                                    select new WindData()
                                                    {
                                                        AcquiredTime = w.Acq_time,
                                                        Datas = WindDataHelper.ToWindRawDataArray(w.Data),
                                                        Location = w.Longitude.HasValue ?
                                                            new GeoLocation(w.Longitude.Value, w.Latitude.Value, w.Altitude.Value)
                                                            : new GeoLocation(0f, 0f, 0f)
                                                    };

                                        // Ends up holding the last record's location in the
                                        // interval, or null when the interval is empty.
                                        GeoLocation location = null;
                                        foreach (var w in datas)
                                        {
                                            dataGennerator.Add(w);
                                            location = w.Location;
                                        }

                                        // The averaged result is stamped with the interval end
                                        // time dt, not with any record's own time.
                                        var outWindData = dataGennerator.Generate(dt);

                                        // When Generate returns null, no bin is added and the
                                        // count does not grow for this interval.
                                        if(outWindData != null)
                                        {
                                            List<WindRawData> rawData = new List<WindRawData>();
                                            foreach(var pointData in outWindData)
                                            {
                                                WindRawData raw = new WindRawData()
                                                {
                                                    Range = pointData.Height, WindSpeed = pointData.WindSpeed, 
                                                    WindDirection = pointData.WindDirection, 
                                                    VerticalAirFlow = pointData.VerticalWindSpeed,
                                                    WindSNR = pointData.WindSNR
                                                };

                                                rawData.Add(raw);
                                            }

                                            // Unlike the copy branch, door count, heading and
                                            // pitch are not set here.
                                            WindDataBin data = new WindDataBin()
                                            {
                                                AcquiredTime = dt,
                                                Data = WindDataHelper.ToBinary(rawData.ToArray()),
                                                Location = location
                                            };

                                            Project.WindDatas.Add(data);
                                            count++;
                                            UpdateMessage(string.Format("加载中 ... {0}", count));
                                            NotifyProgress(30.0 + (data.AcquiredTime - dtBegin).TotalSeconds / totalSeconds * 30.0);
                                        }
                                        // Advances even when nothing was produced, so the next
                                        // interval never reads the same records again.
                                        dtLast = dt;
                                    }
                                }

                                // A stop before any data was added reports NoData rather than
                                // NotCompleted.
                                if (count == 0)
                                {
                                    AddMessage("完成，没有风廓线数据！");
                                    DownLoadingResult = DownloadingState.NoData;
                                }
                                else
                                {
                                    if (_stopDownLoading)
                                    {
                                        AddMessage("加载被中止，风廓线数据没有完全下载！");
                                        DownLoadingResult = DownloadingState.NotCompleted;
                                    }
                                    else
                                    {
                                        NotifyProgress(100.0);
                                        AddMessage("加载完成。");
                                        DownLoadingResult = DownloadingState.Success;
                                    }
                                }
                                // Sets the bar to 100% in all three outcomes, including a stopped
                                // load.
                                NotifyProgress(100.0);
                            }
                            else
                            {
                                // Reached when the file has no Basic_Info row.
                                AddMessage("连接设备不存在，请检查网络！");
                                DownLoadingResult = DownloadingState.Failed;
                            }
                        }
                        conn.Dispose();

                        SetButtonState(DownLoadingResult);
                    }
                    catch (Exception ex)
                    {
                        AddMessage("发生了异常，加载失败！");
                        AddMessage(ex.Message);
                        DownLoadingResult = DownloadingState.Failed;
                    }
                    finally
                    {
                        // Runs after success and failure alike, so the Load button always returns
                        // to starting mode and the buttons are restored, even after an exception.
                        _isDowndLoading = false;
                        AddMessage("===<< 结束风廓线数据加载 >>==");
                        SetButtonState(DownLoadingResult);
                    }
                }
                    );

            loadingThread.Start();
        }

        /// <summary>
        /// Changing the type during a running load has no effect on that run.
        /// </summary>
        private void cbxTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Average_Type = GetAvgType();
        }

        /// <summary>
        /// Reachable only while OK is enabled, that is, after a Success result.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Safe to call from any thread because each case only queues work on the dispatcher. Every
        /// non-success state leaves OK visible but disabled.
        /// </summary>
        private void SetButtonState(DownloadingState state)
        {
            switch (state)
            {
                case DownloadingState.Idle:
                case DownloadingState.Failed:
                case DownloadingState.NoData:
                case DownloadingState.NotCompleted:
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnLoad.Content = "加载";
                        btnLoad.Visibility = Visibility.Visible;
                        btnOk.Visibility = System.Windows.Visibility.Visible;
                        btnOk.IsEnabled = false;
                    }));
                    break;
                case DownloadingState.Success:
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnLoad.Content = "加载";
                        btnLoad.Visibility = Visibility.Visible;
                        btnOk.Visibility = System.Windows.Visibility.Visible;
                        btnOk.IsEnabled = true;
                    }));
                    break;
            }
        }

        /// <summary>
        /// Each entry is stamped with the short local time and scrolled into view; queued calls
        /// keep their order, so messages appear as they were sent.
        /// </summary>
        private void AddMessage(string msg)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                            lstInfo.ScrollIntoView(lstInfo.Items[lstInfo.Items.Count - 1]);
                        }));
        }

        /// <summary>
        /// Replaces the newest entry rather than adding a new one, so the running count stays on a
        /// single line; with an empty list it adds the first entry instead.
        /// </summary>
        private void UpdateMessage(string msg)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (lstInfo.Items.Count == 0)
                                lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                            else
                                lstInfo.Items[lstInfo.Items.Count - 1] = string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg);
                        }));
        }

        /// <summary>
        /// Sets the bar and a one-decimal percentage text, e.g. 45 shows as "45.0%".
        /// </summary>
        private void NotifyProgress(double count)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                progressBar.Value = count;
                tbxProgress.Text = string.Format("{0:F1}%", count);
            }));
        }

        /// <summary>
        /// Maps the combo index to an averaging type; any other index, including -1 when nothing is
        /// selected, falls back to Raw.
        /// </summary>
        private AverageType GetAvgType()
        {
            if (cbxTypes.SelectedIndex == 0)
                return AverageType.Raw;
            else if (cbxTypes.SelectedIndex == 1)
                return AverageType.Average10Second;
            else if (cbxTypes.SelectedIndex == 2)
                return AverageType.Average2Minute;
            else if (cbxTypes.SelectedIndex == 3)
                return AverageType.Average5Minute;
            else if (cbxTypes.SelectedIndex == 4)
                return AverageType.Average10Minute;
            else if (cbxTypes.SelectedIndex == 5)
                return AverageType.IgnoreSignal;
            else
                return AverageType.Raw;
        }
    }
}
