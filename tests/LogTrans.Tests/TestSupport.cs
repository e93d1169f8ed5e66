using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xunit;

// LogTrans.Main keeps its file list and console in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velvavex.LogTranslator.Tests
{
    /// <summary>
    /// Writes *.DAT logs in the controller's layout and runs LogTrans with its console captured.
    /// </summary>
    static class Logs
    {
        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "logtrans" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Writes a log named like x_y_YYYY_MM_DD_HHmm.DAT that starts at the name's hour plus
        /// start ("mm:ss:t"). Events are (code, param, tenths after the start) triples.
        /// </summary>
        public static string WriteDat(string dir, string name, string start, byte[] initialState, params int[] events)
        {
            string header = name + "\n" +
                "IP Address:127.0.0.1\n" +
                "MAC Address:00-0A-0B-0C-0D-0E\n" +
                "Log start time (mm:ss:t):".PadRight(36) + start + "\n" +
                "Phases in use: 2,4,6,8\n" +
                "Events:\n";
            List<byte> bytes = new List<byte>(Encoding.ASCII.GetBytes(header));
            bytes.AddRange(initialState ?? new byte[116]);
            for (int i = 0; i < events.Length; i += 3)
                bytes.AddRange(new[] { (byte)events[i], (byte)events[i + 1], (byte)(events[i + 2] >> 8), (byte)events[i + 2] });

            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        public static (int Code, string Output) Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                int code = LogTrans.Main(args);
                return (code, output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }

    /// <summary>
    /// Starts the SQL Server stand-in (stubs/tds_server.py) on a free port and the controller's FTP
    /// stand-in (pyftpdlib) on 127.0.0.1 port 21, each on a new folder.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string User = "logtrans";
        public const string Password = "secret";

        public readonly int Port;
        public readonly string DbFile = Path.Combine(Logs.NewFolder(), "events.sqlite");
        public readonly string FtpFolder = Logs.NewFolder();
        private readonly List<Process> servers = new List<Process>();

        public StandIns()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "LogTrans.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Start(root, "python3", "stubs/tds_server.py", "--port", Port.ToString(), "--db", DbFile,
                "--schema", "src/LogTranslator/Schema.sql", "--user", User, "--password", Password);
            Start(root, "/usr/bin/python3", "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", "21", "-w", "-d", FtpFolder);
            WaitForPort(Port);
            WaitForPort(21);
        }

        public string ConnectionString(string password)
        {
            return "Data Source=127.0.0.1," + Port + ";Initial Catalog=Brinoria;User ID=" + User + ";Password=" + password;
        }

        /// <summary>
        /// The saved events as "signal|time|code|param", in insert order; they are removed from
        /// the table, so that the next test starts on an empty one.
        /// </summary>
        public List<string> TakeRows()
        {
            List<string> rows = new List<string>();
            using (SqliteConnection db = new SqliteConnection("Data Source=" + DbFile))
            {
                db.Open();
                SqliteCommand cmd = new SqliteCommand("SELECT SignalId, EventTime, EventCode, EventParam FROM Asc3Events ORDER BY rowid", db);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetInt32(3)));
                new SqliteCommand("DELETE FROM Asc3Events", db).ExecuteNonQuery();
            }
            return rows;
        }

        public void Dispose()
        {
            foreach (Process server in servers)
                server.Kill();
        }

        private void Start(string root, string program, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args) { WorkingDirectory = root };
            servers.Add(Process.Start(info));
        }

        private static void WaitForPort(int port)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
