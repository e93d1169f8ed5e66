using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Velvavex.LogTranslator
{
    /// <summary>
    /// Writes consolidated events as CSV files, one file per signal.
    /// </summary>
    public class Asc3CsvOutput
    {
        private const string DateFormat = "MM/dd/yyyy";
        private const string NameTimeFormat = "yyyyMMdd_HHmmss";

        /// <summary>
        /// Writes one CSV file per signal of the log into the output directory, named after the
        /// signal id and the time range, so that logs of other times do not overwrite each other.
        /// </summary>
        /// <param name="log">Consolidated logs.</param>
        /// <param name="outputDirectory">Directory for the CSV files; created when missing.</param>
        /// <param name="start">Start of the logs.</param>
        /// <param name="end">Start of the newest log, or null for a single start time.</param>
        public void SaveToCsvFile(Asc3LogConsolidator log, string outputDirectory, DateTime start, DateTime? end)
        {
            Directory.CreateDirectory(outputDirectory);

            string range = start.ToString(NameTimeFormat, CultureInfo.InvariantCulture);
            if (end.HasValue)
                range += "-" + end.Value.ToString(NameTimeFormat, CultureInfo.InvariantCulture);

            foreach (KeyValuePair<string, List<Asc3EventEntry>> signal in log.SignalEventLookup)
            {
                string fileName = Path.Combine(outputDirectory, signal.Key + "_" + range + ".csv");

                using (StreamWriter writer = new StreamWriter(fileName, false))
                {
                    writer.WriteLine("Timestamp,Event,Param");
                    foreach (Asc3EventEntry evt in signal.Value)
                    {
                        writer.WriteLine("{0},{1},{2}",
                            evt.Timestamp.ToString(DateFormat + Asc3LogData.TimeFormat, CultureInfo.InvariantCulture),
                            evt.Event,
                            evt.Param);
                    }
                }

                Console.WriteLine("Wrote CSV file: " + fileName);
            }
        }
    }
}
