/*
 * Drives LogTrans.Main through Logs.Run, which captures everything printed and returns it with the
 * exit code. Each test writes its own DAT logs into fresh temporary folders with Logs.WriteDat,
 * then checks the usage text, option errors, CSV rows and file names, and that one unreadable log
 * does not stop the rest.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Velvavex.LogTranslator.Tests
{
    /// <summary>
    /// The jobs of the program, run through LogTrans.Main.
    /// </summary>
    public class LogTransTests
    {
        [Fact]
        public void NoArgumentsOrUnknownOptionPrintsHelp()
        {
            // Both an empty argument list and an unrecognized option are expected to end with code
            // 100 and the usage text.
            foreach (string[] args in new[] { new string[0], new[] { "/bogus:1" } })
            {
                var run = Logs.Run(args);
                Assert.Equal(100, run.Code);
                Assert.Contains("/log:<name>", run.Output);
            }
        }

        [Theory]
        [InlineData("/outdir:{dir}", "No input data specified")]
        [InlineData("/log:{file} /dir:{dir}", "Input file and input directory options cannot both be used")]
        [InlineData("/log:{file} /start:2026-12-14", "Start and end date/time are not valid when using single file selection")]
        [InlineData("/log:{dir}/missing.DAT", "Input file could not be found")]
        [InlineData("/dir:{dir}/missing", "Input directory could not be found")]
        [InlineData("/dir:{empty}", "No input files could be found in the specified directory")]
        [InlineData("/dir:{dir} /start:soon", "The start date/time could not be parsed")]
        [InlineData("/dir:{dir} /end:later", "The end date/time could not be parsed")]
        [InlineData("/dir:{dir} /start:2026-12-14 /end:2026-12-13", "The specified end date/time is before the start date/time")]
        [InlineData("/dir:{dir} /start:2026-12-15", "No input files were within the specified time range")]
        [InlineData("/dir:{dir} /end:2026-12-13", "No input files were within the specified time range")]
        [InlineData("/log:{file} /server:db /conn:x", "Cannot use connection string when using the /server, /database, /user, /password options")]
        [InlineData("/log:{file} /server:db", "When specifying database information, server and database are required")]
        [InlineData("/log:{file} /server:db /database:x /user:u", "When specifying database credential information, both user and password are required")]
        public void OptionErrorsArePrintedWithErrorCode(string args, string message)
        {
            string dir = Logs.NewFolder();
            // The name sets the start at hour 08 and "00:00:0" adds nothing, so the /start case a
            // day later and the /end case a day earlier both exclude this log.
            string file = Logs.WriteDat(dir, "ASC3_1_2026_12_14_0800.DAT", "00:00:0", null);
            // After the placeholders become paths, the string is split on spaces into one argument
            // per option; {empty} is a second new folder with no files.
            string[] argv = args.Replace("{file}", file).Replace("{dir}", dir).Replace("{empty}", Logs.NewFolder()).Split(' ');

            var run = Logs.Run(argv);

            Assert.Equal(100, run.Code);
            Assert.Contains(message, run.Output);
        }

        [Fact]
        public void LogToCsvWritesEventsAtLogStartPlusTenths()
        {
            string dir = Logs.NewFolder();
            string outDir = Path.Combine(Logs.NewFolder(), "csv");
            // PhaseGreen 2 at 1.2 s, DetectorOn 5 at 0 s, CoordCycleStateChange 5 at 1.2 s, PhaseYellow 2 at 60 s
            string file = Logs.WriteDat(dir, "ASC3_1_2026_12_14_0800.DAT", "15:30:5", null, 1, 2, 12, 8, 5, 0, 20, 5, 12, 2, 2, 600);

            var run = Logs.Run("/log:" + file, "/outdir:" + outDir);

            Assert.Equal(0, run.Code);
            // The name is the header's signal id, an underscore, and the log start as
            // yyyyMMdd_HHmmss; a single log adds no end time.
            string csv = Path.Combine(outDir, "127.0.0.1_20261214_081530.csv");
            // Start "15:30:5" after hour 08 gives 08:15:30.5, and the triples add 1.2 s, 0 s, 1.2
            // s and 60 s; rows are sorted by time, so DetectorOn at 0 s comes first.
            Assert.Equal(new[]
            {
                "Timestamp,Event,Param",
                "12/14/2026 08:15:30.5,DetectorOn,5",
                "12/14/2026 08:15:31.7,PhaseGreen,2",
                "12/14/2026 08:15:31.7,CoordCycleStateChange,5",
                "12/14/2026 08:16:30.5,PhaseYellow,2"
            }, File.ReadAllLines(csv));
        }

        [Fact]
        public void DirWithStartAndEndTranslatesOnlyFilesInRange()
        {
            // The folder's own underscore must not shift the fields read from the file name
            string dir = Directory.CreateDirectory(Path.Combine(Logs.NewFolder(), "site_logs")).FullName;
            string outDir = Logs.NewFolder();
            foreach (string name in new[] { "ASC3_1_2026_12_14_0800.DAT", "ASC3_1_2026_12_14_0900.DAT", "ASC3_1_2026_12_15_0900.DAT" })
                Logs.WriteDat(dir, name, "00:00:0", null, 1, 2, 0);

            // The 08:00 log starts before /start and the next day's log after /end; the 09:00 log
            // starts exactly at /start and is expected to be kept.
            var run = Logs.Run("/dir:" + dir, "/start:2026-12-14 09:00", "/end:2026-12-14 23:00", "/outdir:" + outDir);

            Assert.Equal(0, run.Code);
            Assert.Equal(new[] { "127.0.0.1_20261214_090000.csv" }, Directory.GetFiles(outDir).Select(Path.GetFileName));
        }

        [Fact]
        public void FileThatFailsToLoadIsReportedAndOthersAreWritten()
        {
            string dir = Logs.NewFolder();
            string outDir = Logs.NewFolder();
            Logs.WriteDat(dir, "ASC3_1_2026_12_14_0800.DAT", "00:00:0", null, 1, 2, 0);
            // 200 zero bytes carry no text header, so this log cannot be decoded.
            File.WriteAllBytes(Path.Combine(dir, "ASC3_1_2026_12_14_0900.DAT"), new byte[200]);

            var run = Logs.Run("/dir:" + dir, "/outdir:" + outDir);

            // The failed log is reported by full path, yet the run still ends with code 0 and the
            // good log's CSV is written.
            Assert.Equal(0, run.Code);
            Assert.Contains("Error processing file " + Path.Combine(dir, "ASC3_1_2026_12_14_0900.DAT"), run.Output);
            Assert.True(File.Exists(Path.Combine(outDir, "127.0.0.1_20261214_080000.csv")));
        }
    }
}
