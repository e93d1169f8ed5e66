using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Velvavex.LogTranslator
{
    /// <summary>
    /// Writes consolidated events into the Asc3Events table (see Schema.sql) of a SQL Server
    /// database.
    /// </summary>
    public class Asc3DbOutput
    {
        private const string InsertSql =
            "INSERT INTO Asc3Events (SignalId, EventTime, EventCode, EventParam) " +
            "VALUES (@SignalId, @EventTime, @EventCode, @EventParam)";

        private string connectionString;
        private List<string> successfulSaveIps = new List<string>();

        public Asc3DbOutput(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Signal ids whose events were all saved.
        /// </summary>
        public string[] SuccessfulSaveIps
        {
            get { return successfulSaveIps.ToArray(); }
        }

        /// <summary>
        /// Inserts the events of each signal. A signal that fails is reported and left out of
        /// SuccessfulSaveIps; the other signals are still saved.
        /// </summary>
        /// <param name="log">Consolidated logs.</param>
        public void SaveToDb(Asc3LogConsolidator log)
        {
            foreach (KeyValuePair<string, List<Asc3EventEntry>> signal in log.SignalEventLookup)
            {
                try
                {
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    using (SqlCommand cmd = new SqlCommand(InsertSql, conn))
                    {
                        cmd.Parameters.Add("@SignalId", SqlDbType.NVarChar, 50).Value = signal.Key;
                        SqlParameter time = cmd.Parameters.Add("@EventTime", SqlDbType.DateTime);
                        SqlParameter code = cmd.Parameters.Add("@EventCode", SqlDbType.Int);
                        SqlParameter param = cmd.Parameters.Add("@EventParam", SqlDbType.Int);

                        conn.Open();
                        foreach (Asc3EventEntry evt in signal.Value)
                        {
                            time.Value = evt.Timestamp;
                            code.Value = (int)evt.Event;
                            param.Value = (int)evt.Param;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    successfulSaveIps.Add(signal.Key);
                    Console.WriteLine("Saved " + signal.Value.Count + " events to database for signal: " + signal.Key);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error saving signal " + signal.Key + " to database: " + ex.Message);
                }
            }
        }
    }
}
