/*
 * Downloads wind records for one device and time range and exports them as a CSV file in a chosen
 * folder, keeping only heights inside an inclusive range. With the raw choice, each record's
 * per-height samples are written straight to the CSV as they arrive. With an averaged choice, all
 * records are first cached in a temporary SQL Server Compact file. The code then walks time
 * boundaries from AvgTimeGennerator, feeds each interval's records to WindDataAvgGennerator and
 * writes what it generates. Control follows a start/stop toggle: the button either starts a worker
 * thread or sets a volatile stop flag that every loop polls. All UI updates are marshalled through
 * Dispatcher.BeginInvoke helpers.
 */
#region using
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using WND3000.Client;
using System.IO;
using System.Threading;
using WindCache.DataFile;
using Wind.Data;
using System.Data.SqlServerCe;
using System.Data.Linq;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
#endregion

namespace WindDataVisual
{
    public partial class DownloadCSVInOneFileDialog : Window
    {
        /// <summary>
        /// A new proxy is created on the worker thread for every run and replaces this reference.
        /// </summary>
        WND3000Proxy _client = null;
        /// <summary>
        /// Decides whether the button starts a run or requests a stop; the worker clears it when it
        /// finishes.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Volatile so the worker loops see the stop request written on the UI thread.
        /// </summary>
        private volatile bool _stopSig = false;
        public DownloadCSVInOneFileDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Uses the Windows Forms folder browser; the path text changes only when the user
        /// confirms.
        /// </summary>
        private void _btnSeleteFolderClick(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog d = new FolderBrowserDialog();
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _txtFolderName.Text = d.SelectedPath;
            }
        }
        private void _btnDownLoad_Click(object sender, RoutedEventArgs e)
        {
            // A click during a run only requests a stop. The current loop exits at its next check,
            // and the finally block still disconnects.
            if (_isRunning)
            {
                _stopSig = true;
            }
            else
            {
                // Only the first failing check is reported, and equal start and end times are
                // rejected, so total below is positive.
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

                    // Both bounds must parse as integers, and min must be strictly below max. The
                    // bounds are used inclusively later, so 0 and 100 keep heights 0 through 100.
                    if (!int.TryParse(_txtMinRange.Text, out minRange)
                        || !int.TryParse(_txtMaxRange.Text, out maxRange))
                    {
                        MessageBox.Show("当前高度范围不为数值型，请正确填写高度范围值。");
                    }
                    else if (!(minRange < maxRange))
                    {
                        MessageBox.Show("高度范围起始数值必须小于终止数值。");
                    }
                    else
                    {
                        // Clearing the flag first keeps an earlier stop request from ending this
                        // run at once.
                        _stopSig = false;
                        _isRunning = true;
                        //设置控件属性
                        SetControlRunning();

                        // All form values, including the average type, are read here on the UI
                        // thread because the worker must not touch controls.
                        DateTime dtFrom = _startTimePicker.SelectedDateTime.Value;
                        DateTime dtTo = _endTimePicker.SelectedDateTime.Value;
                        string folderName = _txtFolderName.Text;
                        var comment = _txtComment.Text;
                        var devName = _txtDevName.Text;
                        AverageType avgType = GetAvgType();
                        var t = new Thread((param) =>
                            {
                                var total = (dtTo - dtFrom).TotalSeconds;
                                _client = new WND3000Proxy();
                                // Connect sits inside the try, so connection exceptions are
                                // logged. The finally block calls Disconnect even when Connect
                                // returned null.
                                try
                                {
                                    var info = _client.Connect(devName, 34563);
                                    if (info == null)
                                        AddInfo("[{0:t}] ------ 连接设备未成功，请检查网络！ ------", DateTime.Now);
                                    else
                                    {
                                        int count = 0;
                                        // The raw path needs no cache; each record is decoded and
                                        // written as soon as it is read.
                                        if (avgType == AverageType.Raw)
                                        {
                                            AddInfo("[{0:t}] ------ 开始加载数据 ------", DateTime.Now);
                                            AddInfo(">>> 下载 ... 0");
                                            _client.BeginQueryWindData(dtFrom, dtTo);
                                            // Joins folder, device name, start and end times as
                                            // yyyyMMddHHmm, and "RawData.csv" with underscores.
                                            // The writer's false append flag overwrites an
                                            // existing file.
                                            var fileName = string.Format(@"{0}\{1}_{2}_{3}_{4}", folderName, devName, dtFrom.ToString("yyyyMMddHHmm"), dtTo.ToString("yyyyMMddHHmm"), "RawData.csv");

                                            using (StreamWriter writer = new StreamWriter(fileName, false, Encoding.UTF8))
                                            {
                                                // Header columns are time, height, horizontal
                                                // direction, horizontal speed and vertical speed,
                                                // matching the per-sample rows below.
                                                writer.WriteLine("时间,高度(m),水平风向(°),水平风速(m/s),垂直风速(m/s)");
                                                while (!_stopSig)
                                                {
                                                    var winddata = _client.ReadNextRealtimeWindData();
                                                    if (winddata == null)
                                                    {
                                                        break;
                                                    }

                                                    // Each record holds samples for several heights.
                                                    // Only those inside the inclusive range become rows,
                                                    // each stamped with the record's acquisition time.
                                                    var windRawDatas = winddata.Data.ToWindRawDataArray();
                                                    foreach (var item in windRawDatas)
                                                    {
                                                        if (item.Range >= minRange && item.Range <= maxRange)
                                                        {
                                                            writer.WriteLine(string.Format("{0},{1},{2},{3},{4}",
                                                                winddata.AcquiredTime, item.Range, item.WindDirection, item.WindSpeed, item.VerticalAirFlow));
                                                        }
                                                    }

                                                    // Counts records read, not rows written, since a
                                                    // record can yield zero or many rows.
                                                    count++;
                                                    // Raw mode has one phase, so the fraction covers the
                                                    // whole bar.
                                                    UpdateProgress("下载数据", (winddata.AcquiredTime - dtFrom).TotalSeconds / total);
                                                    UpdateLatestInfo(">>> 下载原始数据 ... {0}", count);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Averaged mode runs in two phases: download into the
                                            // cache, then averaging. Each phase fills half the
                                            // progress bar.
                                            AddInfo(">>> 下载原始数据 ... 0");
                                            _client.BeginQueryWindData(dtFrom, dtTo);

                                            // The relative name resolves against the current
                                            // working directory, and the file is deleted first so
                                            // CreateDatabase starts empty.
                                            string fileName = "wcdftemp";
                                            SqlCeConnectionStringBuilder scseb = new SqlCeConnectionStringBuilder();
                                            scseb.TempFileMaxSize = 1024;
                                            scseb.MaxDatabaseSize = 1024;
                                            scseb.DataSource = fileName;

                                            if (File.Exists(fileName))
                                                File.Delete(fileName);

                                            using (var connection = new SqlCeConnection(scseb.ConnectionString))
                                            using (var file = new WindCacheDataFile(connection))
                                            {
                                                file.CreateDatabase();
                                                // This default is used only when no record arrives,
                                                // and that case skips the averaging phase.
                                                DateTime acqStart = DateTime.Now;

                                                while (!_stopSig)
                                                {
                                                    var winddata = _client.ReadNextRealtimeWindData();
                                                    if (winddata == null)
                                                    {
                                                        break;
                                                    }
                                                    Wind_Data wd = new Wind_Data() { Acq_time = winddata.AcquiredTime, Data = winddata.Data };

                                                    file.Wind_Data.InsertOnSubmit(wd);
                                                    file.SubmitChanges();

                                                    count++;
                                                    // Dividing by 2 maps the download into the first
                                                    // half, so a record halfway through the range gives
                                                    // 0.25, shown as 25.
                                                    UpdateProgress("下载数据", (winddata.AcquiredTime - dtFrom).TotalSeconds / total / 2);
                                                    UpdateLatestInfo(">>> 下载原始数据 ... {0}", count);

                                                    // The first record's time is the anchor that the
                                                    // averaging boundaries start from.
                                                    if (count == 1)
                                                        acqStart = winddata.AcquiredTime;
                                                }

                                                // Queues a new list line that the second phase's
                                                // counter overwrites in place.
                                                AddInfo(">>> 生成析构数据 ... 0");
                                                // Averaging is skipped after a stop or when nothing
                                                // was downloaded; in those cases no averaged CSV is
                                                // created.
                                                if (!_stopSig && count != 0)
                                                {
                                                    AvgTimeGennerator gennerator = new AvgTimeGennerator();
                                                    gennerator.AvgType = avgType;
                                                    gennerator.StartTime = acqStart;
                                                    // One tick before the first record, so the first
                                                    // interval query, which uses a strict lower bound,
                                                    // still includes a record acquired exactly at
                                                    // acqStart.
                                                    DateTime dtLast = acqStart.AddTicks(-1);
                                                    // Reused to count intervals that produced output.
                                                    count = 0;
                                                    var sampler = new WindDataAvgGennerator();
                                                    // The average type's enum name goes into the file
                                                    // name before the csv extension, so each average
                                                    // type writes its own file.
                                                    string avgFileName = string.Format(@"{0}\{1}_{2}_{3}_{4}.{5}", folderName, devName, dtFrom.ToString("yyyyMMddHHmm"), dtTo.ToString("yyyyMMddHHmm"), avgType, "csv");

                                                    using (StreamWriter writer = new StreamWriter(avgFileName, false, Encoding.UTF8))
                                                    {
                                                        writer.WriteLine("时间, 高度(m),水平风向(°),水平风速(m/s),垂直风速(m/s)");

                                                        // Takes Current as the first boundary and reads Next
                                                        // for each later one, stopping once a boundary
                                                        // passes dtTo. Each boundary is the upper end of one
                                                        // interval.
                                                        for (DateTime dt = gennerator.Current; dt <= dtTo; dt = gennerator.Next)
                                                        {
                                                            if (_stopSig)
                                                            {
                                                                break;
                                                            }

                                                            // Resetting the sampler for every interval keeps
                                                            // earlier records out of this interval's result.
                                                            sampler.ClearToCaculating();
                                                            // Selects records in (dtLast, dt] ordered by time.
                                                            // Because dtLast becomes dt after each pass,
                                                            // intervals neither overlap nor skip, and a record
                                                            // exactly on a boundary belongs to the earlier
                                                            // interval.
                                                            var datas = from w in file.Wind_Data
                                                                        where w.Acq_time > dtLast && w.Acq_time <= dt
                                                                        orderby w.Acq_time
                                                                        select new WindData()
                                                                        {
                                                                            AcquiredTime = w.Acq_time,
                                                                            Datas = w.Data.ToWindRawDataArray(),
                                                                        };
                                                            foreach (var item in datas)
                                                                sampler.Add(item);
                                                            // A null result writes no rows and updates neither
                                                            // count nor progress, but dtLast still advances so
                                                            // the next interval starts after this one.
                                                            var pwd = sampler.Generate(dt);
                                                            if (pwd != null)
                                                            {
                                                                foreach (var item in pwd)
                                                                {
                                                                    // Averaged rows are filtered on Height with the same
                                                                    // inclusive range and stamped with the boundary dt
                                                                    // rather than record times.
                                                                    if (item.Height >= minRange && item.Height <= maxRange)
                                                                    {
                                                                        writer.WriteLine(string.Format("{0},{1},{2},{3},{4}", dt, item.Height, item.WindDirection, item.WindSpeed, item.VerticalWindSpeed));
                                                                    }
                                                                }

                                                                count++;
                                                                // Maps into the second half. With total 3600, a
                                                                // boundary 1800 s after dtFrom gives 0.25 + 0.5 =
                                                                // 0.75, shown as 75.
                                                                UpdateProgress("生成析构数据", (dt - dtFrom).TotalSeconds / total / 2 + 0.5);
                                                                UpdateLatestInfo(">>> 生成析构数据 ... {0}", count);
                                                            }
                                                            // Advances the lower bound even when Generate
                                                            // returned null, so no record is counted twice.
                                                            dtLast = dt;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Logged as two list lines; the thread then continues to the
                                    // finally block and the end message.
                                    AddInfo("[{0:t}] !!! 发生了异常", DateTime.Now);
                                    AddInfo(ex.Message);
                                }
                                finally
                                {
                                    _client.Disconnect();
                                }
                                // The stop flag at this point decides between the user-stopped
                                // message and the normal end message.
                                if (_stopSig)
                                    AddInfo("[{0:t}] 结束 ===== !!! 用户终止了加载过程。", DateTime.Now);
                                else
                                    AddInfo("[{0:t}] 结束 ==========", DateTime.Now);
                                _isRunning = false;
                                //设置控件属性
                                SetControlStoped();

                            }
                        );
                        t.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first checked radio button in a fixed order. IsChecked is a nullable bool,
        /// hence the comparison with true, and when none is checked the result falls back to
        /// five-minute averages.
        /// </summary>
        private AverageType GetAvgType()
        {
            if (_rd5Min.IsChecked == true)
                return AverageType.Average5Minute;
            else if (_rd10Min.IsChecked == true)
                return AverageType.Average10Minute;
            else if (_rd15Min.IsChecked == true)
                return AverageType.Average15Minute;
            else if (_rd30Min.IsChecked == true)
                return AverageType.Average30Minute;
            else if (_rd1Hr.IsChecked == true)
                return AverageType.Average1Hour;
            else if (_rdRealtime.IsChecked == true)
                return AverageType.Raw;

            return AverageType.Average5Minute;
        }

        /// <summary>
        /// Locks the time pickers and folder button and relabels the button as stop. BeginInvoke
        /// makes it callable from the UI thread or the worker.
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

                }));
        }

        /// <summary>
        /// Formats with string.Format and forwards to the string overload.
        /// </summary>
        private void AddInfo(string format, params object[] args)
        {
            AddInfo(string.Format(format, args));
        }
        private void UpdateLatestInfo(string format, params object[] args)
        {
            UpdateLatestInfo(string.Format(format, args));
        }

        /// <summary>
        /// Appends are queued on the dispatcher in call order, so lines appear in the order the
        /// worker logged them.
        /// </summary>
        private void AddInfo(string info)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _lst.Items.Add(info);
                }));
        }
        /// <summary>
        /// Overwrites the last list item. Each phase first queues a "... 0" AddInfo so there is a
        /// line to replace.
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
        /// Sets the bar to the given value unchanged.
        /// </summary>
        private void UpdateProgress(string stepInfo, int progress)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _txtStep.Text = stepInfo;
                    _progressBar.Value = progress;
                }));
        }

        /// <summary>
        /// Expects a fraction from 0 to 1 and scales it to the bar. In averaged mode the halves
        /// meet at 0.5, which shows as 50.
        /// </summary>
        private void UpdateProgress(string stepInfo, double progress)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _txtStep.Text = stepInfo;
                _progressBar.Value = progress * 100;
            }));
        }
    }
}
