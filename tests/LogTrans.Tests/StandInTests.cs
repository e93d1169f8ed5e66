/*
 * Runs the database, archive and purge jobs of LogTrans.Main against the SQL Server and FTP
 * servers of the shared StandIns fixture, reading saved events back with TakeRows.
 * FtpHelpers.DeleteFile is also called directly on the FTP folder.
 */
using System.IO;
using System.Linq;
using System.Net;
using Velvavex.Utilities;
using Xunit;

namespace Velvavex.LogTranslator.Tests
{
    /// <summary>
    /// The database, archive and purge jobs, against the SQL Server and FTP stand-ins.
    /// </summary>
    [Collection("StandIns")]
    public class StandInTests
    {
        private readonly StandIns standIns;

        public StandInTests(StandIns standIns)
        {
            this.standIns = standIns;
            // TakeRows deletes what it returns, so this discards rows left by earlier tests.
            standIns.TakeRows();
        }

        [Fact]
        public void DirToDatabaseSavesEveryEvent()
        {
            string dir = Logs.NewFolder();
            // Start "00:01:2" puts this log at 08:00:01.2; events at 0 and 15 tenths give
            // 08:00:01.200 and 08:00:02.700.
            Logs.WriteDat(dir, "ASC3_1_2026_12_14_0800.DAT", "00:01:2", null, 1, 2, 0, 8, 5, 15);
            // Hour 09 plus "30:00:0" gives 09:30:00.0, and 3 tenths later 09:30:00.300.
            Logs.WriteDat(dir, "ASC3_1_2026_12_15_0900.DAT", "30:00:0", null, 38, 0, 3);

            var run = Logs.Run("/dir:" + dir, "/conn:" + standIns.ConnectionString(StandIns.Password));

            Assert.Equal(0, run.Code);
            // Rows are compared after a string sort, so insert order across files does not matter.
            Assert.Equal(new[]
            {
                "127.0.0.1|2026-12-14 08:00:01.200|1|2",
                "127.0.0.1|2026-12-14 08:00:02.700|8|5",
                "127.0.0.1|2026-12-15 09:30:00.300|38|0"
            }, standIns.TakeRows().OrderBy(r => r));
        }

        [Fact]
        public void ArchiveMovesSavedLogAndPurgeKeepsTheNewest()
        {
            string dir = Logs.NewFolder();
            string archive = Logs.NewFolder();
            string file = Logs.WriteDat(dir, "ASC3_1_2026_12_14_0800.DAT", "00:00:0", null, 1, 2, 0);
            File.WriteAllText(Path.Combine(standIns.FtpFolder, "ASC3_1_2026_12_14_0800.DAT"), "on controller");

            var run = Logs.Run("/log:" + file, "/server:127.0.0.1," + standIns.Port, "/database:Brinoria",
                "/user:" + StandIns.User, "/password:" + StandIns.Password, "/archive:" + archive, "/purge");

            Assert.Equal(0, run.Code);
            Assert.Single(standIns.TakeRows());
            // The saved log is expected to be moved into Archive under a folder named for its
            // signal id.
            Assert.False(File.Exists(file));
            Assert.True(File.Exists(Path.Combine(archive, "Archive", "127.0.0.1", "ASC3_1_2026_12_14_0800.DAT")));
            // The controller's same-named file is expected to survive /purge.
            Assert.True(File.Exists(Path.Combine(standIns.FtpFolder, "ASC3_1_2026_12_14_0800.DAT")));
        }

        [Fact]
        public void RefusedLoginIsReportedAndNothingIsArchived()
        {
            string dir = Logs.NewFolder();
            string archive = Logs.NewFolder();
            string file = Logs.WriteDat(dir, "ASC3_1_2026_12_14_0800.DAT", "00:00:0", null, 1, 2, 0);

            var run = Logs.Run("/dir:" + dir, "/conn:" + standIns.ConnectionString("wrong"), "/archive:" + archive);

            Assert.Equal(0, run.Code);
            // The message matches what SaveToDb prints from its per-signal catch, followed by the
            // server's login error.
            Assert.Contains("Error saving signal 127.0.0.1 to database: Login failed", run.Output);
            Assert.Empty(standIns.TakeRows());
            Assert.True(File.Exists(file));
            // No Archive folder appears, so a log whose signal failed to save stays where it was.
            Assert.False(Directory.Exists(Path.Combine(archive, "Archive")));
        }

        [Fact]
        public void FtpDeleteFileRemovesTheFileAndThrowsForAMissingOne()
        {
            File.WriteAllText(Path.Combine(standIns.FtpFolder, "old.DAT"), "log");

            FtpHelpers.DeleteFile("127.0.0.1", "old.DAT");

            Assert.False(File.Exists(Path.Combine(standIns.FtpFolder, "old.DAT")));
            Assert.Throws<WebException>(() => FtpHelpers.DeleteFile("127.0.0.1", "old.DAT"));
        }
    }
}
