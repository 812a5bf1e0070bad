/*
 * Downloads wind records for one device and time range into a new SQL Server Compact database
 * file, then adds a summary row. The load button toggles between two roles. When idle, it
 * validates the form, copies the values on the UI thread and starts a worker thread. When running,
 * it only sets the stop flag, which the worker polls before each record read. The worker connects,
 * reads records until the stream ends or a stop is requested, inserts each record, writes the
 * summary and disconnects. Every control update goes through Dispatcher.BeginInvoke helpers,
 * because the worker thread cannot touch WPF controls directly.
 */
#region using
using System;
using System.Windows;
using System.Windows.Controls;
using WND3000.Client;
using System.IO;
using System.Threading;
using WindCache.DataFile;
using Wind.Data;
using System.Data.SqlServerCe;
using System.Data.Linq;
#endregion

namespace WindDataVisual
{
    public partial class DownLoadDialog : Window
    {
        /// <summary>
        /// Decides whether the button starts a run or requests a stop; it is set on the UI thread
        /// and cleared at the end of the worker.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Volatile so the worker loop sees the UI thread's write instead of a cached value.
        /// </summary>
        private volatile bool _stopSig = false;
        /// <summary>
        /// A new proxy is created on the worker thread for every run and replaces this reference.
        /// </summary>
        WND3000Proxy _client = null;
        public DownLoadDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The save dialog opens on the current text, and the text box changes only when the user
        /// confirms.
        /// </summary>
        private void _btnSeleteFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "风廓线数据文件|*.wdf";
            saveFileDialog.AddExtension = true;
            saveFileDialog.DefaultExt = "wdf";
            saveFileDialog.FileName = this._txtFileName.Text;
            if (saveFileDialog.ShowDialog() == true)
            {
                this._txtFileName.Text = saveFileDialog.FileName;
            }
        }

        private void _btnLoad_Click(object sender, RoutedEventArgs e)
        {
            // A click during a run only requests a stop. The worker finishes the record in hand,
            // leaves the loop, still writes the summary row and disconnects.
            if (_isRunning)
            {
                _stopSig = true;
            }
            else
            {
                // Only the first failing check is reported. Equal start and end times are rejected
                // too, so the total seconds used for progress is always positive.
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
                else if (string.IsNullOrEmpty(_txtFileName.Text))
                {
                    MessageBox.Show("请选择文件名。");
                }
                else
                {

                    // Clearing the flag before the start keeps a stop request from an earlier run
                    // from ending this one at once.
                    _stopSig = false;
                    _isRunning = true;
                    //设置控件属性
                    SetControlRunning();

                    // Copied into locals because the worker thread must not read the WPF controls.
                    DateTime dtFrom = _startTimePicker.SelectedDateTime.Value;
                    DateTime dtTo = _endTimePicker.SelectedDateTime.Value;
                    string fileName = _txtFileName.Text;
                    var comment = _txtComment.Text;
                    var devName = _txtDevName.Text;

                    var t = new Thread((param) =>
                        {
                            // Denominator for progress. For a one-hour range total is 3600, so a
                            // record acquired 900 s after dtFrom gives 0.25, shown as 25 on the
                            // bar.
                            var total = (dtTo - dtFrom).TotalSeconds;

                            _client = new WND3000Proxy();
                            // A null result means the connection failed. No query, file or
                            // Disconnect follows, and control goes straight to the end message.
                            var info = _client.Connect(devName, 34563);
                            if (info == null)
                                AddInfo("[{0:t}] ------ 连接设备未成功，请检查网络！ ------", DateTime.Now);
                            else
                            {
                                AddInfo("[{0:t}] ------ 开始加载数据 ------", DateTime.Now);
                                try
                                {

                                    // Queues a list line that UpdateLatestInfo later overwrites in
                                    // place, so the running count replaces this line instead of
                                    // appending new ones.
                                    AddInfo(">>> 下载 ... 0");
                                    _client.BeginQueryWindData(dtFrom, dtTo);
                                    SqlCeConnectionStringBuilder scseb = new SqlCeConnectionStringBuilder();
                                    scseb.TempFileMaxSize = 1024;
                                    scseb.MaxDatabaseSize = 1024;
                                    scseb.DataSource = fileName;

                                    // Deleting an existing file lets CreateDatabase start on an
                                    // empty file.
                                    if (File.Exists(fileName))
                                        File.Delete(fileName);

                                    using (var connection = new SqlCeConnection(scseb.ConnectionString))
                                    using (var file = new WindCacheDataFile(connection))
                                    {
                                        file.CreateDatabase();
                                        int count = 0;
                                        // Both default to now; if no record arrives, the summary
                                        // stores these times with a count of 0.
                                        DateTime acqStart = DateTime.Now;
                                        DateTime acqEnd = DateTime.Now;
                                        while (!_stopSig)
                                        {
                                            // Null means the queried range is exhausted.
                                            var winddata = _client.ReadNextRealtimeWindData();
                                            if (winddata == null)
                                            {
                                                break;
                                            }
                                            Wind_Data wd = new Wind_Data() { Acq_time = winddata.AcquiredTime, Data = winddata.Data };

                                            // The first record fixes the start, and every record
                                            // overwrites the end, so the end is the last record's
                                            // time.
                                            if (count == 0) acqStart = winddata.AcquiredTime;
                                            acqEnd = winddata.AcquiredTime;

                                            file.Wind_Data.InsertOnSubmit(wd);
                                            // Submitting once per record keeps every row read so
                                            // far if a stop or an exception ends the loop.
                                            file.SubmitChanges();

                                            count++;
                                            UpdateProgress("下载数据", (winddata.AcquiredTime - dtFrom).TotalSeconds / total);
                                            UpdateLatestInfo(">>> 下载 ... {0}", count);
                                        }

                                        // Written even after a user stop, with the number of rows
                                        // actually stored and the raw average type.
                                        Basic_Info bi = new Basic_Info()
                                        {
                                            Average_type = (int)AverageType.Raw,
                                            Data_count = count,
                                            Start_time = acqStart,
                                            End_time = acqEnd,
                                        };
                                        file.Basic_Info.InsertOnSubmit(bi);
                                        file.SubmitChanges();

                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Logged as two list lines; the finally block disconnects in
                                    // either case.
                                    AddInfo("[{0:t}] !!! 发生了异常", DateTime.Now);
                                    AddInfo(ex.Message);
                                }
                                finally
                                {
                                    _client.Disconnect();
                                }
                            }
                            // The stop flag at this point decides between the user-stopped message
                            // and the normal end message.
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
        /// <summary>
        /// Locks the time pickers and file button and relabels the button as stop. BeginInvoke
        /// makes it callable from any thread without blocking.
        /// </summary>
        private void SetControlRunning()
        {

            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _btnText.Text = "停止";
                    _startTimePicker.IsEnabled = false;
                    _endTimePicker.IsEnabled = false;
                    _btnSeleteFile.IsEnabled = false;

                }));
        }
        private void SetControlStoped()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _btnText.Text = "加载";
                    _startTimePicker.IsEnabled = true;
                    _endTimePicker.IsEnabled = true;
                    _btnSeleteFile.IsEnabled = true;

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
        /// Replaces the last list item. It relies on an AddInfo having been queued earlier, as the
        /// "&gt;&gt;&gt; 下载 ... 0" line is.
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
        /// Expects a fraction from 0 to 1 and scales it to the bar, so 0.25 becomes 25.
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
