using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;

namespace Velvavex.LogTranslator
{
	/// <summary>
	/// Helper object that takes input command arguments and validates them.  It then translates them into object properties.
	/// </summary>
	public class LogTransOptions
	{
		/// <summary>
		/// Input log file name
		/// </summary>
		public string InputLogFile { get; set; }

		/// <summary>
		/// Input log directory
		/// </summary>
		public string InputLogDirectory { get; set; }

		/// <summary>
		/// Input Start time
		/// </summary>
		public string InputStartStr { get; set; }

		/// <summary>
		/// Input End Time
		/// </summary>
		public string InputEndStr { get; set; }

		/// <summary>
		/// Output directory (used for CSV files)
		/// </summary>
		public string OutputDirectory { get; set; }

		/// <summary>
		/// Database server name
		/// </summary>
		public string ServerName { get; set; }

		/// <summary>
		/// Database catalog or database name
		/// </summary>
		public string Database { get; set; }

		/// <summary>
		/// User name to use when connecting to SQL server database
		/// </summary>
		public string UserName { get; set; }

		/// <summary>
		/// Password to use when connecting to SQL server database
		/// </summary>
		public string Password { get; set; }

		/// <summary>
		/// SQL Connection String.
		/// This setting can be used instead of setting ServerName, Database, UserName and Password settings.
		/// </summary>
		public string ConnectionStr { get; set; }

		/// <summary>
		/// Gets the list of input file to process.  This is built out of the LogFile or LogDirectory options.
		/// </summary>
		public string[] InputFiles
		{
			get
			{
				// Returns a new array each call, so callers cannot change the internal list. It
				// stays empty until CheckOptions has run without error.
				return this.inputFiles.ToArray();
			}
		}

		/// <summary>
		/// Gets or sets the input start date/time.  This is built out of the InputStartStr property.
		/// </summary>
		public DateTime InputStartDt { get; set; }

		/// <summary>
		/// Gets or sets the input end date/time.  This is built out of the InputEndStr and the InputStartDt properties.
		/// </summary>
		public DateTime InputEndDt { get; set; }

		/// <summary>
		/// Gets the built connection builder for database connections.  This is built out of the ConnectionStr or 
		/// the ServerName, User, Password and Database properties.
		/// </summary>
		public SqlConnectionStringBuilder ConnectionBuilder
		{
			get 
			{
				return this.connBuilder;
			}
		}
        
        /// <summary>
        /// Log file extension
        /// </summary>
        public const string LogExtension = "DAT";

        /// <summary>
        /// Archive ASC/3 DAT file if it is successfully decoded
        /// </summary>
        public string ArchiveDatFiles { get; private set; }

        /// <summary>
        /// Delete ASC/3 Log files off the controller
        /// </summary>
        public bool PurgeLogsOnController { get; private set; }


		/// <summary>
		/// Filled only by CheckOptions, from either the single /log file or the matching files in
		/// /dir.
		/// </summary>
		private List<string> inputFiles = new List<string>();
		/// <summary>
		/// Stays null when no database option is given; ProcessFile then skips all database output,
		/// archiving and purging.
		/// </summary>
		private SqlConnectionStringBuilder connBuilder;

		/// <summary>
		/// Default constructor
		/// </summary>
		public LogTransOptions() { }

		/// <summary>
		/// Initializes the object with the specified program input arguments.
		/// </summary>
		/// <param name="args">Input string array of command line arguments</param>
		/// <returns>true if successful, else false on error</returns>
		public bool Initialize(string[] args)
		{
			// No arguments at all is treated as a usage error, so the caller prints help.
			if (args == null || args.Length < 1)
				return false;

			// Go through the arguments and process

			foreach (string arg in args)
			{
				// Option name and value
				string value = arg;
				string name = "";
				// Only the first colon separates name from value, so later colons stay in the
				// value: "/dir:C:\logs" gives name "dir" and value "C:\logs".
				int colonIndex = value.IndexOf(':');

                // One argument without a leading slash rejects the whole command line.
                if (arg.StartsWith("/") == false)
					return false;

				// A colon right after the slash, as in "/:x", gives an empty name, which matches
				// no option and is rejected below.
				if (colonIndex > 0) 
				{ 
					name = value.Substring(1, colonIndex - 1); 
					value = value.Substring(colonIndex + 1, value.Length - colonIndex - 1);
				}
				else 
				{
					// An option without a colon, such as "/purge", has an empty value.
					name = value.Remove(0, 1);
					value = "";
				}

                // Names are matched case-insensitively. A repeated option overwrites the earlier
                // value.
                if (string.Equals(name, "log", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Use log file
                    value = value.Replace("\"", "");
                    // Quotes are removed only from path and date values; server, database, user,
                    // password and connection string values are kept exactly as typed.
                    this.InputLogFile = value;

                }
                else if (string.Equals(name, "dir", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Directory
                    value = value.Replace("\"", "");
                    this.InputLogDirectory = value;
                }
                else if (string.Equals(name, "start", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Starting date/time
                    this.InputStartStr = value.Replace("\"", "");
                }
                else if (string.Equals(name, "end", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Ending date/time
                    this.InputEndStr = value.Replace("\"", "");
                }
                else if (string.Equals(name, "outdir", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Output directory
                    value = value.Replace("\"", "");
                    this.OutputDirectory = value;
                }
                else if (string.Equals(name, "server", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Database server
                    this.ServerName = value;
                }
                else if (string.Equals(name, "database", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Database
                    this.Database = value;
                }
                else if (string.Equals(name, "user", StringComparison.InvariantCultureIgnoreCase))
                {
                    // User name for database
                    this.UserName = value;
                }
                else if (string.Equals(name, "password", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Password for database
                    this.Password = value;
                }
                else if (string.Equals(name, "conn", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Database connection string
                    this.ConnectionStr = value;
                }
                else if (string.Equals(name, "archive", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Archive decoded log file
                    this.ArchiveDatFiles = value;
                }
                else if (string.Equals(name, "purge", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Purge controller logs
                    this.PurgeLogsOnController = true;
                }
                else
				{
					// Any unknown option name rejects the whole command line.
					return false;
				}
			}

			// Return
			return true;
		}

		/// <summary>
		/// Checks the options to make sure they are valid
		/// </summary>
		/// <returns>Error message, null if no errors.</returns>
		public string CheckOptions()
		{
			// --- User must choose input: /log or /dir ---
			if (this.InputLogFile == null && this.InputLogDirectory == null)
				return "No input data specified";

			// Input must come from exactly one of /log or /dir.
			if (this.InputLogFile != null && this.InputLogDirectory != null)
				return "Input file and input directory options cannot both be used";

			// Date filtering works only on directory input, because a single file is always
			// processed.
			if (this.InputLogFile != null && (this.InputStartStr != null || this.InputEndStr != null)) 
				return "Start and end date/time are not valid when using single file selection";

			// --- Config the input log file(s) ---
			if (this.InputLogFile != null)
			{
				if (System.IO.File.Exists(this.InputLogFile) == false)
					return "Input file could not be found";

				// Add as single file
				this.inputFiles = new List<string> { this.InputLogFile };
			}
			else if (this.InputLogDirectory != null)
			{
				// Get the list of log files
				if (System.IO.Directory.Exists(this.InputLogDirectory) == false)
					return "Input directory could not be found";

				// Only files directly in the folder are taken, not files in subfolders.
				this.inputFiles.AddRange(System.IO.Directory.GetFiles(this.InputLogDirectory, "*." + LogExtension));

				// Check for empty filter 
				if (this.inputFiles.Count == 0)
					return "No input files could be found in the specified directory";

				// The start filter keeps files whose name time is at or after the start; the end
				// filter below then works on what is left.
				if (this.InputStartStr != null)
				{
					// Make sure time is valid
					DateTime dt;
					if (DateTime.TryParse(this.InputStartStr, out dt))
					{
						// Okay set it
						this.InputStartDt = dt;

						// Filter the input files based on date/time
						string[] inputFilesArr = this.inputFiles.ToArray();
						// Iterate over a copy, because removing from the list inside a foreach
						// over that same list would throw.
						foreach (string input in inputFilesArr)
						{
							DateTime controllerStartTime;
							try
							{
								controllerStartTime = GetFileDateTime(input);
								// The time comes from the file name, not from the file contents.
								if (controllerStartTime < this.InputStartDt)
									this.inputFiles.Remove(input);
							}
							catch (Exception)
							{
								// A file whose name cannot be parsed is dropped with a message
								// instead of failing the run.
								System.Console.WriteLine("There was an error reading the file name: " + input + ".  This file will not be translated.");
								this.inputFiles.Remove(input);
							}
							
						}

						// Check for empty filter 
						if (this.inputFiles.Count == 0)
							return "No input files were within the specified time range";
					}
					else
					{
						return "The start date/time could not be parsed";
					}
				}

				if (this.InputEndStr != null)
				{
					// Make sure time is valid
					DateTime dt;
					// The end filter keeps files whose name time is at or before the end, so both
					// bounds are inclusive.
					if (DateTime.TryParse(this.InputEndStr, out dt))
					{
						// Okay set it
						this.InputEndDt = dt;

						// Make sure past start
						if (this.InputStartStr != null && this.InputEndDt <= this.InputStartDt)
							return "The specified end date/time is before the start date/time";

						// Filter the input files based on date/time
						string[] inputFilesArr = this.inputFiles.ToArray();
						foreach (string input in inputFilesArr)
						{
							DateTime controllerEndTime;
							try
							{
								controllerEndTime = GetFileDateTime(input);
								if (controllerEndTime > this.InputEndDt)
									this.inputFiles.Remove(input);
							}
							catch (Exception)
							{
								System.Console.WriteLine("There was an error reading the file name: " + input + ".  This file will not be translated.");
								this.inputFiles.Remove(input);
							}
						}

						// Check for empty filter 
						if (this.inputFiles.Count == 0)
							return "No input files were within the specified time range";
					}
					else
					{
						return "The end date/time could not be parsed";
					}
				}
			}

			// -- Config the database connection binder --
			if (this.ServerName != null || this.Database != null || this.UserName != null || this.Password != null) 
			{
				// Any one of /server, /database, /user or /password selects the individual-option
				// mode, which cannot be combined with /conn.
				bool isUseDatabaseCreds = false;
				// If any database info was specified, check for conflicting credential options
				if (this.ConnectionStr != null)
					return "Cannot use connection string when using the /server, /database, /user, /password options";

				// Make sure db options are valid
				if (this.ServerName == null || this.Database == null)
					return "When specifying database information, server and database are required";

				// User and password must be given together; giving neither selects Windows
				// integrated authentication.
				if (this.UserName != null || this.Password != null)
				{
					if (this.UserName == null || this.Password == null)
						return "When specifying database credential information, both user and password are required";

					// Yes, use db credentials
					isUseDatabaseCreds = true;
				}

				// Create the binder
				this.connBuilder = new SqlConnectionStringBuilder();
				this.connBuilder.DataSource = this.ServerName;
				this.connBuilder.InitialCatalog = this.Database;
				// SQL login and integrated security are mutually exclusive here.
				this.connBuilder.IntegratedSecurity = !isUseDatabaseCreds;
				
				if (isUseDatabaseCreds)
				{
					// Add user name and password
					this.connBuilder.UserID = this.UserName;
					this.connBuilder.Password = this.Password;
				}
			}
			else if (this.ConnectionStr != null) // Otherwise if just a connection string was used
			{
				// Build from the connection string
				this.connBuilder = new SqlConnectionStringBuilder(this.ConnectionStr);
			}

			// Null means success. The connection builder may still be null, which means no
			// database output.
			return null;
		}

        /// <summary>
        /// Returns the start date/time encoded in the log file name.
        /// </summary>
        /// <param name="fileName">Name of the log file to parse.</param>
        /// <returns></returns>
        public static DateTime GetFileDateTime(string fileName)
        {
            // The name, without its folder, is split on underscores: fields 2 to 4 are year, month
            // and day, and field 5 starts with HHmm. "a_b_2008_05_28_1430.DAT" gives 2008-05-28 14:30:00.
            string[] split = System.IO.Path.GetFileName(fileName).Split('_');

            int year = int.Parse(split[2]);
            int month = int.Parse(split[3]);
            int day = int.Parse(split[4]);
            // Seconds are always zero. Too few fields, non-numeric text or an invalid date throws,
            // and callers treat that as an unreadable name.
            int hour = int.Parse(split[5].Substring(0, 2));
            int minute = int.Parse(split[5].Substring(2, 2));

            return new DateTime(year, month, day, hour, minute, 0);
            
        }

	}
}
