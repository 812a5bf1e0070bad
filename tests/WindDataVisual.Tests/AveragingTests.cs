using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Wind.Data;
using WindCache.DataFile;
using WindDataLoader;
using Xunit;

namespace WindDataVisual.Tests
{
    public class AveragingTests
    {
        private static WindRawData Door(float range, float speed, float direction, float vertical = 0, float snr = 0) =>
            new WindRawData { Range = range, WindSpeed = speed, WindDirection = direction, VerticalAirFlow = vertical, WindSNR = snr };

        [Fact]
        public void GeneratorTakesVectorMeanPerDoorAndLeavesEmptyDoorsNaN()
        {
            var gen = new WindDataAvgGennerator();
            var at = new DateTime(2026, 3, 1, 8, 5, 0);
            Assert.Null(gen.Generate(at));

            gen.Add(new[] { Door(100, 10, 80, 1, 10), Door(200, float.NaN, 0) });
            gen.Add(new[] { Door(100, 10, 100, 3, 20), Door(200, float.NaN, 0) });
            var avg = gen.Generate(at);

            Assert.Equal(new[] { 100f, 200f }, avg.Select(p => p.Height));
            Assert.Equal(10 * Math.Cos(10 * Math.PI / 180), avg[0].WindSpeed, 4);
            Assert.Equal(90, avg[0].WindDirection, 3);
            Assert.Equal((2f, 15f, at), (avg[0].VerticalWindSpeed, avg[0].WindSNR, avg[0].AcquiredAt));
            Assert.True(float.IsNaN(avg[1].WindSpeed) && float.IsNaN(avg[1].WindDirection) && float.IsNaN(avg[1].VerticalWindSpeed));

            gen.ClearToCaculating();
            Assert.Null(gen.Generate(at));
            gen.Add(new[] { Door(100, 4, 270), Door(200, 6, 90) });
            avg = gen.Generate(at);
            Assert.Equal((4f, 270f, 6f, 90f), (avg[0].WindSpeed, avg[0].WindDirection, avg[1].WindSpeed, avg[1].WindDirection));
        }

        [Fact]
        public void WindowsEndOnWholeMultiplesFromMidnight()
        {
            var fiveMinutes = new AvgTimeGennerator { AvgType = AverageType.Average5Minute, StartTime = new DateTime(2026, 3, 1, 8, 3, 20) };
            Assert.Equal(new DateTime(2026, 3, 1, 8, 5, 0), fiveMinutes.Current);
            Assert.Equal(new DateTime(2026, 3, 1, 8, 10, 0), fiveMinutes.Next);
            Assert.Equal(new DateTime(2026, 3, 1, 8, 10, 0), fiveMinutes.Current);

            var hourly = new AvgTimeGennerator { AvgType = AverageType.Average1Hour, StartTime = new DateTime(2026, 3, 1, 23, 0, 0) };
            Assert.Equal(new DateTime(2026, 3, 2, 0, 0, 0), hourly.Current);

            var raw = new AvgTimeGennerator { AvgType = AverageType.Raw, StartTime = new DateTime(2026, 3, 1, 8, 0, 0, 500) };
            Assert.Equal(new DateTime(2026, 3, 1, 8, 0, 1), raw.Current);
            Assert.Equal(new DateTime(2026, 3, 1, 8, 0, 2), raw.Next);
        }

        [Fact]
        public void DataFileAveragedInWindowsAsTheLoadScreensDo()
        {
            string folder = Directory.CreateTempSubdirectory("avg").FullName;
            try
            {
                var dtBegin = new DateTime(2026, 3, 1, 8, 0, 0);
                var dtEnd = dtBegin.AddMinutes(10);
                var project = new WindAnalystProject { DataRoot = folder, RawDataFileName = "raw.wdf" };
                project.BeginSaveRawData();
                // 08:00:30 and 08:04:30 fall in the first 5-minute window, 08:06:00 in the second, which ends at the end time.
                foreach (var (seconds, speed, direction) in new[] { (30, 2f, 90f), (270, 4f, 90f), (360, 5f, 180f) })
                    project.SaveRawData(new WindDataBin { AcquiredTime = dtBegin.AddSeconds(seconds), NumberOfDoors = 1, Data = new[] { Door(100, speed, direction) }.ToBinary() });
                project.SaveBasicInfo(dtBegin, dtEnd, 3);
                project.EndSaveRawData();

                var bins = new List<WindDataBin>();
                using (var conn = DataFileTests.Connect(Path.Combine(folder, "raw.wdf")))
                using (var dataFile = new WindCacheDataFile(conn))
                {
                    var gennerator = new AvgTimeGennerator { AvgType = AverageType.Average5Minute, StartTime = dtBegin };
                    var dataGennerator = new WindDataAvgGennerator();
                    DateTime dtLast = dtBegin;
                    for (DateTime dt = gennerator.Current; dt <= dtEnd; dt = gennerator.Next)
                    {
                        dataGennerator.ClearToCaculating();
                        foreach (var w in dataFile.Wind_Data.Where(w => w.Acq_time > dtLast && w.Acq_time <= dt))
                            dataGennerator.Add(new WindData { AcquiredTime = w.Acq_time, Datas = w.Data.ToWindRawDataArray() });
                        var outWindData = dataGennerator.Generate(dt);
                        if (outWindData != null)
                            bins.Add(new WindDataBin
                            {
                                AcquiredTime = dt,
                                Data = outWindData.Select(p => new WindRawData { Range = p.Height, WindSpeed = p.WindSpeed, WindDirection = p.WindDirection, VerticalAirFlow = p.VerticalWindSpeed, WindSNR = p.WindSNR }).ToArray().ToBinary()
                            });
                        dtLast = dt;
                    }
                }

                Assert.Equal(new[] { dtBegin.AddMinutes(5), dtBegin.AddMinutes(10) }, bins.Select(b => b.AcquiredTime));
                var first = bins[0].Data.ToWindRawDataArray().Single();
                var second = bins[1].Data.ToWindRawDataArray().Single();
                Assert.Equal((100f, 3f, 90f), (first.Range, first.WindSpeed, (float)Math.Round(first.WindDirection, 3)));
                Assert.Equal((5f, 180f), (second.WindSpeed, second.WindDirection));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
