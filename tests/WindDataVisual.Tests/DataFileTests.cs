using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using Wind.Data;
using WindCache.DataFile;
using WindDataLoader;
using Xunit;

namespace WindDataVisual.Tests
{
    public class DataFileTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("wdf").FullName;

        public void Dispose() => Directory.Delete(_folder, true);

        internal static WindRawData[] Profile(params float[] speeds) =>
            speeds.Select((s, i) => new WindRawData { Range = 100 * (i + 1), WindSpeed = s, WindDirection = 90, VerticalAirFlow = -0.5f, WindSNR = 12 }).ToArray();

        internal static SqlCeConnection Connect(string fileName) =>
            new SqlCeConnection(new SqlCeConnectionStringBuilder { DataSource = fileName, MaxDatabaseSize = 1024, TempFileMaxSize = 1024 }.ConnectionString);

        [Fact]
        public void BinaryRoundTripKeepsEveryDoorExactly()
        {
            var raws = Profile(1.25f, float.NaN, 30f);
            raws[2].WindSNR = -3.5f;

            var back = raws.ToBinary().ToWindRawDataArray();

            Assert.Equal(60, raws.ToBinary().Length);
            Assert.Equal(raws.Select(r => (r.Range, r.WindSpeed, r.WindDirection, r.VerticalAirFlow, r.WindSNR)),
                         back.Select(r => (r.Range, r.WindSpeed, r.WindDirection, r.VerticalAirFlow, r.WindSNR)));
        }

        [Fact]
        public void DataFileIsReadBackInTimeOrderAfterReopening()
        {
            string fileName = Path.Combine(_folder, "a.wdf");
            var t0 = new DateTime(2026, 3, 1, 8, 0, 0);
            using (var conn = Connect(fileName))
            using (var file = new WindCacheDataFile(conn))
            {
                file.CreateDatabase();
                file.Wind_Data.InsertOnSubmit(new Wind_Data { Acq_time = t0.AddSeconds(10), Data = Profile(2).ToBinary(), Door_length = 1, Longitude = 116.5f, Latitude = 39.9f, Altitude = 50f, Heading = 3, Pitch = 90 });
                file.Wind_Data.InsertOnSubmit(new Wind_Data { Acq_time = t0, Data = Profile(1).ToBinary(), Door_length = 1 });
                file.SubmitChanges();
                Assert.Equal(2, file.Wind_Data.Count());
                file.Basic_Info.InsertOnSubmit(new Basic_Info { Average_type = -1, Data_count = 2, Start_time = t0, End_time = t0.AddSeconds(10) });
                file.SubmitChanges();
            }

            using (var conn = Connect(fileName))
            using (var file = new WindCacheDataFile(conn))
            {
                var rows = file.Wind_Data.ToArray();
                Assert.Equal(new[] { t0, t0.AddSeconds(10) }, rows.Select(r => r.Acq_time));
                Assert.Null(rows[0].Longitude);
                Assert.Equal((116.5f, 39.9f, 50f, 3f, 90f), (rows[1].Longitude.Value, rows[1].Latitude.Value, rows[1].Altitude.Value, rows[1].Heading, rows[1].Pitch));
                Assert.Equal(2f, rows[1].Data.ToWindRawDataArray()[0].WindSpeed);
                var info = file.Basic_Info.SingleOrDefault();
                Assert.Equal((-1, 2, t0, t0.AddSeconds(10)), (info.Average_type, info.Data_count, info.Start_time, info.End_time));
            }
        }

        [Fact]
        public void FailedSubmitKeepsEveryInsertedRowForTheNextSubmit()
        {
            var t0 = new DateTime(2026, 3, 1, 8, 0, 0);
            using (var conn = Connect(Path.Combine(_folder, "b.wdf")))
            using (var file = new WindCacheDataFile(conn))
            {
                file.CreateDatabase();
                Execute(conn, "ALTER TABLE Basic_Info RENAME TO Basic_Info_Away");
                file.Wind_Data.InsertOnSubmit(new Wind_Data { Acq_time = t0, Data = Profile(1).ToBinary(), Door_length = 1 });
                file.Basic_Info.InsertOnSubmit(new Basic_Info { Average_type = -1, Data_count = 1, Start_time = t0, End_time = t0 });

                Assert.ThrowsAny<Exception>(() => file.SubmitChanges());
                Assert.Empty(file.Wind_Data);

                Execute(conn, "ALTER TABLE Basic_Info_Away RENAME TO Basic_Info");
                file.SubmitChanges();
                Assert.Equal(t0, file.Wind_Data.Single().Acq_time);
                Assert.Equal(1, file.Basic_Info.Single().Data_count);
            }
        }

        private static void Execute(SqlCeConnection conn, string sql)
        {
            using (var command = conn.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void ProjectSaveCycleWritesRawDataFileAndReplacesAnOldOne()
        {
            var t0 = new DateTime(2026, 3, 1, 8, 0, 0);
            var project = new WindAnalystProject { DataRoot = _folder, RawDataFileName = "dev_raw.wdf" };
            File.WriteAllText(Path.Combine(_folder, project.RawDataFileName), "old file");

            project.BeginSaveRawData();
            for (int i = 0; i < 3; i++)
                project.SaveRawData(new WindDataBin { AcquiredTime = t0.AddSeconds(i), NumberOfDoors = 2, Data = Profile(i, i + 1).ToBinary(), Location = i == 0 ? new GeoLocation(1f, 2f, 3f) : null });
            project.SaveBasicInfo(t0, t0.AddMinutes(1), 3);
            project.EndSaveRawData();
            project.EndSaveRawData(); // the load screens end the file once more when their worker finishes

            using (var conn = Connect(Path.Combine(_folder, project.RawDataFileName)))
            using (var file = new WindCacheDataFile(conn))
            {
                var rows = file.Wind_Data.ToArray();
                Assert.Equal(3, rows.Length);
                Assert.Equal(new[] { 0f, 1f, 2f }, rows.Select(r => r.Data.ToWindRawDataArray()[0].WindSpeed));
                Assert.All(rows, r => Assert.Equal(2, r.Door_length));
                Assert.Equal(2f, rows[0].Latitude);
                var info = file.Basic_Info.Single();
                Assert.Equal((-1, 3, t0, t0.AddMinutes(1)), (info.Average_type, info.Data_count, info.Start_time, info.End_time));
            }
        }
    }
}
