using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Velvavex.Utilities;

namespace Velvavex.LogTranslator
{
    /// <summary>
    /// Log trans console utility program
    /// </summary>
    public class LogTrans
    {
        // General Error and Success Codes
        private const int ErrorCode = 100;
        /// <summary>
        /// Main returns 0 on success and ErrorCode for bad arguments, failed option checks or any
        /// unhandled exception.
        /// </summary>
        private const int SuccessCode = 0;

        // Thread pool
        private static int maxThreads = Environment.ProcessorCount;
        /// <summary>
        /// One worker per processor. Workers start when the class is first used, before the
        /// arguments are checked.
        /// </summary>
        private static PriorityThreadPool threadPool = new PriorityThreadPool(ThreadPriority.Normal, maxThreads);
        /// <summary>
        /// Set by the worker that removes the last file from the shared list, which releases
        /// Process.
        /// </summary>
        private static AutoResetEvent processWaitHdl = new AutoResetEvent(false);
        /// <summary>
        /// Shared between Process and the workers. Workers remove entries only while holding a lock
        /// on this list.
        /// </summary>
        private static List<string> files = new List<string>();

        // Archive folder name
        private const string ARCHIVE_FOLDER = "Archive";
 
        /// <summary>
        /// Main program.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static int Main(string[] args)
        {
            try
            {
				// Print program header
				PrintHeader();

				// Add a separator
				Console.WriteLine();

				// Setup options
				LogTransOptions options = new LogTransOptions();
				if (options.Initialize(args) == false)
				{
					// Print help and return error
					PrintHelp();
					return ErrorCode;
				}
				else
				{
					// Check options for unresolved errors
					string errMessage = options.CheckOptions();
					if (errMessage != null)
					{
						Console.WriteLine(errMessage);
						return ErrorCode;
					}
				}

				// Start timer
				Stopwatch sw = Stopwatch.StartNew();

				// Blocks until every queued file has finished. CheckOptions never succeeds with an
				// empty file list, so at least one worker will set the wait handle.
				Process(options);
					
				// Finish the stop watch
				sw.Stop();

				// Complete message
				System.Console.WriteLine("Finished all operations: " + sw.Elapsed.TotalMinutes.ToString("0.0") + "mins");
				
				// Default is success
				return SuccessCode;
            }
            catch (Exception ex)
            {
                // Print exception message to console
                System.Console.WriteLine("Error: " + ex.Message);

				// Check for inner exception 
				if (ex.InnerException != null)
					System.Console.WriteLine(ex.InnerException.Message);

                return ErrorCode;
            }
        }

		/// <summary>
		/// Method that processes the input options and passes run-time control to various translation components
		/// </summary>
		/// <param name="options">Program configuration and default options.</param>
		static void Process(LogTransOptions options)
		{
			// Add files from options
			files.AddRange(options.InputFiles);

			// Queue work on thread pool
			foreach (string file in files.ToArray())
				threadPool.QueueUserWorkItem(new WaitCallback(DoProcessFile), new object[] { file, options }, (int)ThreadPriority.BelowNormal);

			// Wait for thread pool to finish
			processWaitHdl.WaitOne();
		}


		private static void DoProcessFile(object obj)
		{
			// Unpack parameters
			object[] parms = (object[])obj;

			// File name
			string file = parms[0].ToString();

			// Options
			LogTransOptions options = (LogTransOptions)parms[1];

			// A failure in one file is reported and does not stop the others. The finally block
			// always counts the file as done, or Process would wait forever.
			try
			{
				// Process the file
				ProcessFile(file, options);
			}
			catch(Exception ex)
			{
				Console.WriteLine("Error processing file " + file + ": " + ex.Message);
			}
			finally
			{
				// Remove from the list
				lock (files)
				{
					// The list is fully filled before any item is queued, so the count reaches
					// zero only when the last file finishes.
					files.Remove(file);

					// Check if we're done
					if (files.Count == 0)
						processWaitHdl.Set();
				}
			}
		}


		/// <summary>
		/// Processes an ASC/3 *.DAT log file and writes the output as a CSV file and/or to a SQL server database.
		/// </summary>
		/// <param name="file">Log file to process.</param>
		/// <param name="options">Program options.</param>
		private static void ProcessFile(string file, LogTransOptions options)
		{
			// Load ASC/3 consolidator/decoder object from file.
			Asc3LogConsolidator log = new Asc3LogConsolidator(file);

			// Merge the events of each signal once, before any output reads them.
			log.ConsolidateLogs();

			// By default: no database
			Asc3DbOutput db = null;

			// Determine if we can connect to a database
			if (options.ConnectionBuilder != null)
			{
				// Create the database output module
				db = new Asc3DbOutput(options.ConnectionBuilder.ConnectionString);
			}

			// Check for CSV
			if (options.OutputDirectory != null)
			{
				// Create CSV output module
				Asc3CsvOutput csv = new Asc3CsvOutput();

				// Calculate time range
				DateTime dt1 = (from rd in log.RawData
							   select rd.LogStart).Min();
				// When every entry has the same start time, dt2 becomes null. Min and Max throw on
				// empty RawData, and that error is reported per file.
				DateTime? dt2 = (from rd in log.RawData
							   select rd.LogStart).Max();

				// Compare
				if (dt2 <= dt1)
					dt2 = null;

				// Save to CSV
				csv.SaveToCsvFile(log, options.OutputDirectory, dt1, dt2);
			}

            // Save to DB
            if (db != null)
                db.SaveToDb(log);

            // Holds the file names moved to the archive here; when archiving is on, the purge step
            // deletes only these names from the controller.
            HashSet<string> localFilesArchived = new HashSet<string>();

			// Move the log file to the archive directory if configured and we have a good db connection
			if (String.IsNullOrEmpty(options.ArchiveDatFiles) == false && 
				db != null && 
				db.SuccessfulSaveIps.Length > 0)
			{
				// Get the archive directory
				string archiveDir = options.ArchiveDatFiles + Path.DirectorySeparatorChar + ARCHIVE_FOLDER;
				// Layout is <archive path>\Archive\<signal id>\<log file name>.
				if (Directory.Exists(archiveDir) == false)
					Directory.CreateDirectory(archiveDir);

				// Move files that were saved successfully
				foreach (string ip in db.SuccessfulSaveIps)
				{
					string ipDir = archiveDir + Path.DirectorySeparatorChar + ip;
					if (Directory.Exists(ipDir) == false)
						Directory.CreateDirectory(ipDir);

					// Only logs of signals whose database save succeeded are archived, oldest
					// first.
					foreach (Asc3LogData rd in (from r in log.RawData
												where r.SignalId == ip
												orderby r.LogStart
												select r))
					{
                        // An existing archive copy is replaced. A failed move is only reported,
                        // and that file is then not purged.
                        try
                        {

                            // Move to archive location
                            string archiveFileName = ipDir + Path.DirectorySeparatorChar + rd.FileName;

                            // Precheck target
                            if (File.Exists(archiveFileName))
                                File.Delete(archiveFileName);

                            File.Move(Path.GetDirectoryName(Path.GetFullPath(file)) + Path.DirectorySeparatorChar + rd.FileName, archiveFileName);

                            // Remember archive
                            localFilesArchived.Add(rd.FileName);

                            // Write success message
                            Console.WriteLine("Archived file: " + rd.FileName);
                        }
                        catch (Exception ex)
                        {

                            // Write error message
                            Console.WriteLine("Error moving file to archive: " + ex.Message);
                        }
					}
				}
			}

			// Delete files off controller only for the ones that succeeded
			if (options.PurgeLogsOnController && db != null && db.SuccessfulSaveIps.Length > 0)
			{
				// Go through the controllers that were saved successfully
				foreach (string ip in db.SuccessfulSaveIps)
				{
					// Purging also requires a successful database save for that signal.
					var ipRem = from r in log.RawData
								where r.SignalId == ip
								orderby r.LogStart
								select r;

					// Remove last log
					if (ipRem.Count() > 1)
					{
						// The newest log of each signal (by LogStart) is never deleted. With 3
						// logs, the 2 oldest are deleted; with 1 log, none.
						var oldLogs = ipRem.Take(ipRem.Count() - 1);

						foreach (Asc3LogData rd in oldLogs)
						{
							// Without archiving, every log but the newest is deleted. With
							// archiving, only the logs archived in this run are deleted.
							try
							{
								// Check to see if archive is in play
								if (String.IsNullOrEmpty(options.ArchiveDatFiles) || 
									(String.IsNullOrEmpty(options.ArchiveDatFiles) == false && localFilesArchived.Contains(rd.FileName)))
								{
									// Delete
									FtpHelpers.DeleteFile(ip, rd.FileName);

									// message
									Console.WriteLine("Deleted controller file: " + rd.FileName);
								}
							}
							catch (Exception ex)
							{
								Console.WriteLine("Error deleting file from controller: " + ex.Message);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Prints header
		/// </summary>
		private static void PrintHeader()
		{
			System.Console.WriteLine("Velvavex ASC/3 Log Decoder and Storage Utility 2009");
			System.Console.WriteLine("Version 2.1.0.1");
			System.Console.WriteLine("Copyright © 2007-2010 Velvavex Control Products, Inc.  All rights reserved.");
		}

		/// <summary>
		/// Prints help
		/// </summary>
		private static void PrintHelp()
		{
			Console.WriteLine("LogTrans [options]\r\n");
			Console.WriteLine("Provides batch processing of encoded ASC/3 log files and writes the output to a file or database.\r\n");
			Console.WriteLine("Options:");
			Console.WriteLine("  /log:<name>\t\t\tSingle ASC/3 *.dat log file.");
			Console.WriteLine("  /dir:<path>\t\t\tDirectory containing ASC/3 *.dat log files. Cannot be used with /log.");
			Console.WriteLine("  /start:<datetime>\t\tOptinal start date/time of log files to start processing at.  This can only be used with /dir.");
			Console.WriteLine("  /end:<datetime>\t\tOptinal end date/time of log files to end processing at.  This can only be used with /dir.");
			Console.WriteLine("  /outdir:<path>\t\tOutput directory for csv file.");
			Console.WriteLine("  /server:<name>\t\tDatabase server name.");
			Console.WriteLine("  /database:<name>\t\tDatabase catalog on server.");
			Console.WriteLine("  /user:<name>\t\t\tLogin user ID (default: use Windows Authentication).");
			Console.WriteLine("  /password:<password>\t\tLogin password (default: use Windows Authentication).");
			Console.WriteLine("  /conn:<connection string>\tDatabase connection string. Cannot be used with /server, /database, /user or /password options.");

			// Examples
			Console.WriteLine();
			Console.WriteLine();
			Console.WriteLine("Translate single file to CSV:");
			Console.WriteLine("  LogTrans /log:file.dat /outdir:C:\\temp");
			Console.WriteLine();

			Console.WriteLine("Translate directory of files to CSV format:");
			Console.WriteLine("  LogTrans /dir:C:\\logs /outdir:C:\\temp");
			Console.WriteLine();

			Console.WriteLine("Translate directory of files within the start and end startTime frame to CSV format:");
			Console.WriteLine("  LogTrans /dir:C:\\logs /start:\"5/28/2008 00:00:00\" /end:\"5/28/2008 23:00:00\" /outdir:C:\\temp");
			Console.WriteLine();

			Console.WriteLine("Translate single file to database:");
			Console.WriteLine("  LogTrans /log:file.dat /server:localhost /database:Log /user:sa /password:pass");
			Console.WriteLine();

			Console.WriteLine("Translate single file to CSV format and database:");
			Console.WriteLine("  LogTrans /log:file.dat /outdir:C:\\temp /server:localhost /database:Log /user:sa /password:pass");
		}
    }
}
