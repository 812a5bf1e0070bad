// Stand-in for a lidar's stored wind data (the device and the cloud are hosts that are not here).
// A recording is the raw one-file CSV that DownloadCSVInOneFileDialog writes, <devName>.csv in a folder:
// a header line, then "time,height,direction,speed,vertical" lines; consecutive lines of one time are one profile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Wind.Data;

namespace WND3000.Client
{
    public class WindRecording
    {
        private readonly string _fileName;
        private IEnumerator<WindDataBin> _query;

        private WindRecording(string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// The recording of the device, or null when the folder holds none.
        /// </summary>
        public static WindRecording Open(string folder, string devName)
        {
            string fileName = Path.Combine(folder, devName + ".csv");
            return File.Exists(fileName) ? new WindRecording(fileName) : null;
        }

        public void BeginQuery(DateTime from, DateTime to)
        {
            _query = Read().Where(bin => bin.AcquiredTime >= from && bin.AcquiredTime <= to)
                           .OrderBy(bin => bin.AcquiredTime).GetEnumerator();
        }

        /// <summary>
        /// The next profile of the query in time order, null at the end.
        /// </summary>
        public WindDataBin ReadNext()
        {
            return _query != null && _query.MoveNext() ? _query.Current : null;
        }

        private IEnumerable<WindDataBin> Read()
        {
            var doors = new List<WindRawData>();
            DateTime time = default(DateTime);
            foreach (string line in File.ReadLines(_fileName).Skip(1))
            {
                if (line.Length == 0) continue;
                string[] cells = line.Split(',');
                DateTime lineTime = DateTime.Parse(cells[0]);
                if (doors.Count > 0 && lineTime != time)
                {
                    yield return ToBin(time, doors);
                    doors.Clear();
                }
                time = lineTime;
                doors.Add(new WindRawData()
                {
                    Range = float.Parse(cells[1]),
                    WindDirection = float.Parse(cells[2]),
                    WindSpeed = float.Parse(cells[3]),
                    VerticalAirFlow = float.Parse(cells[4])
                });
            }
            if (doors.Count > 0)
                yield return ToBin(time, doors);
        }

        private static WindDataBin ToBin(DateTime time, List<WindRawData> doors)
        {
            return new WindDataBin() { AcquiredTime = time, NumberOfDoors = doors.Count, Data = doors.ToArray().ToBinary() };
        }
    }
}
