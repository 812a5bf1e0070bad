/*
 * Loads wind profile records from a CSV file on a background thread and either streams them into
 * an IWindDataPresenter for plotting or writes them into a database. LoadCSVFile parses the whole
 * file into a list first and reports progress in the info list; the load and migrate handlers then
 * walk that list. _isRunning and the volatile _stopSig are shared between the UI click handlers
 * and the worker thread. A click during a run only raises the stop flag, which the worker checks
 * before each record. List and control updates are posted to the window's Dispatcher, because the
 * worker thread cannot touch WPF controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Wind.Data;

namespace WindDataVisual
{
    /// <summary>
    /// LoadDataFileCSVDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoadDataFileCSVDialog : Window
    {

        /// <summary>
        /// Both the load and migrate handlers call into this directly, so it must be set before
        /// either is clicked; MainWindow assigns itself here.
        /// </summary>
        public IWindDataPresenter DataPresenter { get; set; }

        public LoadDataFileCSVDialog()
        {
            InitializeComponent();
        }

        private void _btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            var d = new Microsoft.Win32.OpenFileDialog();
            d.Filter = "风廓线数据文件|*.csv";
            d.CheckFileExists = true;
            d.CheckPathExists = true;
            d.FileName =  _tbxFileName.Text;
            if (d.ShowDialog() == true)
            {
                _tbxFileName.Text = d.FileName;
            }
        }
        private void AddInfo(string format,params object[] args)
        {
            AddInfo(string.Format(format, args));
        }
        private void UpdateLatestInfo(string format, params object[] args)
        {
            UpdateLatestInfo(string.Format(format, args));
        }
        /// <summary>
        /// Posted with BeginInvoke, so the worker does not wait, and messages reach the list in the
        /// order they were posted.
        /// </summary>
        private void AddInfo(string info)
        {
            Dispatcher.BeginInvoke(new Action(() => { _lstInfo.Items.Add(info); }));
        }
        /// <summary>
        /// Overwrites the last entry instead of appending, so a counter updates in place; the entry
        /// it replaces must already have been queued by AddInfo on the same dispatcher.
        /// </summary>
        private void UpdateLatestInfo(string info)
        {
            Dispatcher.BeginInvoke(new Action(() => { _lstInfo.Items[_lstInfo.Items.Count - 1] = info; }));
        }
        private void ClearInfo()
        {
            Dispatcher.BeginInvoke(new Action(() => { _lstInfo.Items.Clear(); }));
        }
        /// <summary>
        /// Set on the UI thread when a run starts and cleared by the worker when it ends; while
        /// true, the load and migrate buttons act as stop buttons.
        /// </summary>
        bool _isRunning = false;
        /// <summary>
        /// Volatile so the worker loop sees a change made by a later click on the UI thread.
        /// </summary>
        volatile bool _stopSig = false;
        private void _btnLoad_Click(object sender, RoutedEventArgs e)
        {
            if(_isRunning)
            {
                _stopSig = true;
                return;
            }
            _stopSig = false;
            _isRunning = true;
            SetControlRunning();
            DataPresenter.SetAverageDataType(PresenterType.OnlineHistoric);
            DataPresenter.BeginLoadingData();
            string fileName = _tbxFileName.Text;
            var th = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart((param) =>
            {
                AddInfo("[{0:t}] ------ 开始加载数据 ------",DateTime.Now);
                try
                {
                    // The stop flag is consulted only in this loop, after LoadCSVFile has already
                    // parsed the whole file.
                    foreach (var wd in LoadCSVFile(fileName))
                    {
                        if (_stopSig)
                            break;
                        // Invoke blocks the worker until the presenter has added this record, so
                        // records reach the plot one at a time in file order.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            DataPresenter.AddDataToPlot(wd);
                        }));
                    }
                }
                catch(Exception exp)
                {
                    // A parse or I/O failure ends the run here; records already plotted stay, and
                    // the end message is still written.
                    AddInfo("[{0:t}] !!! 发生了异常", DateTime.Now);
                    AddInfo(exp.Message);
                }
                if(_stopSig)
                    AddInfo("[{0:t}] 结束 ===== !!! 用户终止了加载过程。", DateTime.Now);
                else
                    AddInfo("[{0:t}] 结束 ==========", DateTime.Now);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    DataPresenter.EndLoadingData();
                }));
                _isRunning = false;
                SetControlStoped();
            }));
            th.Start();
        }

        private void _btnMigrate_Click(object sender, RoutedEventArgs e)
        {
            if (_isRunning)
            {
                _stopSig = true;
                return;
            }
            _stopSig = false;
            _isRunning = true;
            DataPresenter.SetAverageDataType(PresenterType.OnlineHistoric);
            DataPresenter.BeginLoadingData();
            string fileName = _tbxFileName.Text;
            var th = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart((param) =>
            {
                AddInfo("[{0:t}] ------ 开始加载数据 ------", DateTime.Now);
                try
                {
                    // Records are queued with InsertOnSubmit and written by one SubmitChanges
                    // after the loop. A stop still submits the records queued so far, while an
                    // exception skips SubmitChanges, so nothing is written.
                    using (var db = new WND3000.DB.WNDDBDataContext())
                    {
                        var winds = LoadCSVFile(fileName);
                        foreach (var wd in winds)
                        {
                            if (_stopSig)
                                break;
                            // resolution is the spacing of the first two gates (ranges 100 and 150
                            // give 50), so each record needs at least two gates.
                            var wdb = new WND3000.DB.wind_data()
                            {
                                acq_time = wd.AcquiredTime,
                                door_length = wd.Datas.Length,
                                resolution = wd.Datas[1].Range - wd.Datas[0].Range,
                                data = wd.Datas.ToBinary(),
                                heading = 0,
                                pitch = 90
                            };
                            db.wind_data.InsertOnSubmit(wdb);
                        }
                        db.SubmitChanges();
                    }
                }
                catch (Exception exp)
                {
                    AddInfo("[{0:t}] !!! 发生了异常", DateTime.Now);
                    AddInfo(exp.Message);
                }
                if (_stopSig)
                    AddInfo("[{0:t}] 结束 ===== !!! 用户终止了加载过程。", DateTime.Now);
                else
                    AddInfo("[{0:t}] 结束 ==========", DateTime.Now);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    DataPresenter.EndLoadingData();
                }));
                _isRunning = false;
            }));
            th.Start();
        }
        /// <summary>
        /// The header row lists range gates from its third column on. Each record follows as three
        /// rows: wind speed, direction and vertical speed, with the time of day in column 1 and one
        /// value per gate from column 2.
        /// </summary>
        private List<WindData> LoadCSVFile(string fileName)
        {
            var res = new List<WindData>();
            using (var sr = File.OpenText(fileName))
            {
                // The file name up to its first space gives the date part that is joined with each
                // record's time of day.
                string dateStr = Path.GetFileName(fileName).Split(' ')[0];
                var firstLine = sr.ReadLine().Split(',');
                // The first two header fields are skipped, so a header of five fields gives three
                // gates.
                var doors = new float[firstLine.Length - 2];
                for (int i = 2; i < firstLine.Length; i++)
                {
                    doors[i - 2] = float.Parse(firstLine[i]);
                }
                int count = 0;
                while (!sr.EndOfStream)
                {
                    var speedLine = sr.ReadLine().Split(',');
                    var directionLine = sr.ReadLine()?.Split(',');
                    var verticalSpeedLine = sr.ReadLine()?.Split(',');
                    // A missing vertical row drops an incomplete trailing record. Rows with no
                    // time still consume all three lines, which keeps the grouping aligned.
                    if (verticalSpeedLine != null && speedLine.Length > 1 && !string.IsNullOrEmpty(speedLine[1]))
                    {
                        var wd = new WindData();
                        wd.AcquiredTime = DateTime.Parse(string.Format("{0} {1}", dateStr, speedLine[1]));
                        wd.Datas = new WindRawData[doors.Length];
                        for (int i = 0; i < doors.Length; i++)
                        {
                            var ws = float.Parse(speedLine[i + 2]);
                            // In the speed and vertical rows, a value of exactly 99.99 becomes
                            // NaN; direction values are kept as read.
                            ws = (ws == 99.99f) ? float.NaN : ws;
                            var va = float.Parse(verticalSpeedLine[i + 2]);
                            va = (va == 99.99f) ? float.NaN : va;
                            var wdir = float.Parse(directionLine[i + 2]);
                            wd.Datas[i] = new WindRawData()
                            {
                                Range = doors[i],
                                WindSpeed = ws,
                                VerticalAirFlow = va,
                                WindDirection = wdir
                            };
                        }
                        count++;
                        // The first record adds a progress line, and later ones overwrite it with
                        // the running count.
                        if (count == 1)
                            AddInfo("加载数据 ... 1");
                        else
                            UpdateLatestInfo($"加载数据 ... {count}");

                        res.Add(wd);
                    }
                }
            }
            return res;
        }
        private void SetControlRunning()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _btnText.Text = "停止";
                _btnSelectFile.IsEnabled = false;
            }));
        }
        /// <summary>
        /// Called from the worker thread, so the control changes are posted to the dispatcher.
        /// </summary>
        private void SetControlStoped()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _btnText.Text = "加载";
                _btnSelectFile.IsEnabled = true;
            }));
        }
    }
}
