/*
 * Parses one ASC3 binary log into header fields, a byte-swapped initial-state record and a list of
 * event records, and turns those records into timestamped Asc3EventEntry objects. The file
 * constructor reads the file through Split into seven segments: five text header lines parsed by
 * fixed prefix lengths, one line that is not read, and a binary tail holding an InitialStateRecord
 * followed by fixed-size EventRecords. GetEvents converts the stored records on each call, adding
 * each record's tenth-second offset to the log's start time. The second constructor takes prebuilt
 * events and initial states and does no file reading.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace Velvavex.LogTranslator
{
    public class Asc3LogData
    {
        public const int MaxPhases = 16;
        public const int MaxOverlaps = 16;
        public const byte Delimeter = 10;
        public const string On = "On";
        public const string Off = "Off";
        public const string TimeFormat = " HH:mm:ss.f";

        /// <summary>
        /// Set only by the file constructor, to eight times the byte size of DetectorStates, i.e.
        /// its bit count; the prebuilt-events constructor leaves it 0.
        /// </summary>
        public readonly int MaxDetectors;

        private string sourceFile;
        private string fileName;
        private string ipAddress;
        private string macAddress;
        private List<byte> phasesInUse = new List<byte>();
        private DateTime logDateTime;

        private InitialStateRecord initialStates;
        private List<EventRecord> events = new List<EventRecord>();
        /// <summary>
        /// When non-null, GetEvents returns this array instead of converting events.
        /// </summary>
        private Asc3EventEntry[] injectedTestEvents = null;

        public Asc3LogData(string sourceFile)
        {
            if (string.IsNullOrEmpty(sourceFile))
                throw new ArgumentNullException("The source log file cannot be null or empty");

            this.sourceFile = sourceFile;
            MaxDetectors = 8 * Marshal.SizeOf(initialStates.DetectorStates);

            LoadFromFile(sourceFile);
        }

        /// <summary>
        /// Used without a file: SignalId comes from ipAddress and LogStart from logStart, while
        /// FileName and MacAddress stay null and the phase list stays empty.
        /// </summary>
        public Asc3LogData(
            string ipAddress, 
            DateTime logStart,
            Asc3EventEntry[] events,
            InitialStateRecord initialStates)
        {
            this.ipAddress = ipAddress;
            this.logDateTime = logStart;
            this.injectedTestEvents = events;
            this.initialStates = initialStates;
        }

        #region Properties

        public string FileName
        {
            get { return fileName; }
        }

        public string IPAddress
        {
            get { return ipAddress; }
        }

        public string MacAddress
        {
            get { return macAddress; }
        }

        public byte[] PhasesInUse
        {
            // Returns a new array on each call, so callers cannot change the stored list.
            get { return phasesInUse.ToArray(); }
        }

        public string SignalId
        {
            // Same value as IPAddress; the consolidator groups logs by it, so logs from one
            // address form one signal.
            get { return ipAddress; }
        }

        public DateTime LogStart
        {
            get { return logDateTime; }
        }

        public InitialStateRecord InitialStates
        {
            get { return initialStates; }
        }

        #endregion

        public Asc3EventEntry[] GetEvents()
        {
            // Returns the injected array itself, without conversion.
            if (injectedTestEvents != null)
                return injectedTestEvents;

            // Builds new entry objects on every call, so edits to returned entries, such as the
            // consolidator's timestamp shifts, are not kept here.
            List<Asc3EventEntry> wrapped = new List<Asc3EventEntry>();
            foreach (EventRecord record in events)
            {
                // TimeStamp counts tenths of a second from the log start: a record with TimeStamp
                // 25 lands 2.5 s after logDateTime.
                Asc3EventEntry evt = new Asc3EventEntry
                {
                    Timestamp = logDateTime.AddMilliseconds(record.TimeStamp * 100),
                    Event = (Asc3EventType)record.EventCode,
                    Param = record.Assignment
                };

                wrapped.Add(evt);
            }

            return wrapped.ToArray();
        }

        private void LoadFromFile(string file)
        {
            using (FileStream filestr = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader binReader = new BinaryReader(filestr))
                {
                    // Any segment count other than 7 ends in the FileLoadException at the bottom.
                    List<byte[]> segments = Split(binReader, Asc3LogData.Delimeter);
                    if (segments.Count == 7)
                    {
                        System.Text.ASCIIEncoding encoder = new ASCIIEncoding();
                        fileName = encoder.GetString(segments[0]);
                        // Header lines carry fixed-length prefixes: the first 11, 12, 36 and 15
                        // characters are dropped before parsing, and a shorter line makes Remove
                        // throw.
                        ipAddress = encoder.GetString(segments[1]).Remove(0, 11);
                        macAddress = encoder.GetString(segments[2]).Remove(0, 12);
                        // The time text is combined with date and hour fields taken from the file
                        // name in segment 0.
                        logDateTime = ParseLogDateTime(encoder.GetString(segments[3]).Remove(0, 36), fileName);
                        string phases = encoder.GetString(segments[4]).Remove(0, 15);
                        phasesInUse.AddRange(ParsePhasesInUse(phases));

                        // Segment 6 is the binary tail, which Split reads without cutting at
                        // delimiter bytes.
                        byte[] data = segments[6];
                        int initStateSz = Marshal.SizeOf(typeof(InitialStateRecord));
                        byte[] initStateBytes = new byte[initStateSz];
                        ByteOperations.CopyBytes(ref initStateBytes, data, 0, initStateSz);

                        // After the raw copy, the listed multi-byte fields and each of the
                        // MaxPhases splits are run through ByteSwap; other fields stay as read.
                        initialStates = ByteOperations.RawDeserialize<InitialStateRecord>(initStateBytes);
                        initialStates.ActivePreempt = ByteOperations.ByteSwap(initialStates.ActivePreempt);
                        initialStates.PhaseHold = ByteOperations.ByteSwap(initialStates.PhaseHold);
                        initialStates.PedCall = ByteOperations.ByteSwap(initialStates.PedCall);
                        initialStates.PhaseMinComplete = ByteOperations.ByteSwap(initialStates.PhaseMinComplete);
                        initialStates.PhaseGapOut = ByteOperations.ByteSwap(initialStates.PhaseGapOut);
                        initialStates.PhaseMaxOut = ByteOperations.ByteSwap(initialStates.PhaseMaxOut);
                        initialStates.PhaseForceOff = ByteOperations.ByteSwap(initialStates.PhaseForceOff);
                        initialStates.Offset = ByteOperations.ByteSwap(initialStates.Offset);
                        for (int i = 0; i < MaxPhases; i++)
                            initialStates.Splits[i] = ByteOperations.ByteSwap(initialStates.Splits[i]);

                        //Loop through the remaining bytes in the data array and parse out each event record
                        int evtSz = Marshal.SizeOf(typeof(EventRecord));
                        // Integer division drops a trailing partial record. Example: a tail of
                        // initStateSz + 2.5 × evtSz bytes yields two events.
                        int numEvts = (data.Length - initStateSz) / evtSz;

                        byte[] evtBytes = new byte[evtSz];
                        for (int i = 0; i < numEvts; i++)
                        {
                            int startPosition = initStateSz + (i * evtSz);
                            int endPosition = startPosition + evtSz;
                            ByteOperations.CopyBytes(ref evtBytes, data, startPosition, endPosition);

                            EventRecord evt = ByteOperations.RawDeserialize<EventRecord>(evtBytes);
                            // Records whose EventCode exceeds 63 are discarded; only kept records
                            // get their TimeStamp byte-swapped.
                            if (evt.EventCode <= 63)
                            {
                                evt.TimeStamp = ByteOperations.ByteSwap(evt.TimeStamp);
                                events.Add(evt);
                            }
                        }
                    }
                    else
                        throw new FileLoadException("File " + file + " is not a valid ASC3 data file.  Expected 7 segments, found " + segments.Count);
                }
            }
        }

        /// <summary>
        /// Reads up to six delimiter-terminated segments with the delimiter dropped. If six were
        /// found, everything left becomes a seventh segment, delimiter bytes included. A stream
        /// that ends right after the sixth segment makes ReadByte throw EndOfStreamException, and a
        /// shorter stream returns fewer segments.
        /// </summary>
        public static List<byte[]> Split(BinaryReader binaryReader, byte delimeter)
        {
            List<byte[]> segments = new List<byte[]>();
            List<byte> tmpSegment = new List<byte>();

            Byte inByte;

            while (segments.Count < 6 && binaryReader.BaseStream.Position < binaryReader.BaseStream.Length)
            {
                tmpSegment.Clear();

                inByte = binaryReader.ReadByte();
                tmpSegment.Add(inByte);

                while (inByte != delimeter && binaryReader.BaseStream.Position < binaryReader.BaseStream.Length)
                {
                    inByte = binaryReader.ReadByte();

                    if (inByte != delimeter)
                        tmpSegment.Add(inByte);
                }

                segments.Add(tmpSegment.ToArray());
            }

            if (segments.Count >= 6)
            {
                tmpSegment.Clear();

                inByte = binaryReader.ReadByte();
                tmpSegment.Add(inByte);

                while (binaryReader.BaseStream.Position < binaryReader.BaseStream.Length)
                {
                    inByte = binaryReader.ReadByte();
                    tmpSegment.Add(inByte);
                }

                segments.Add(tmpSegment.ToArray());
            }

            return segments;
        }

        /// <summary>
        /// Fields 2, 3 and 4 of the underscore-separated file name give year, month and day, and
        /// the first two characters of field 5 give the hour. The colon-separated time supplies
        /// minute, second and tenths. Example: time "05:07:3" with a field 5 starting "13" gives
        /// 13:05:07.300 on the file's date. A third time field above 9 pushes the millisecond past
        /// 999, and the DateTime constructor throws.
        /// </summary>
        private static DateTime ParseLogDateTime(string time, string fileName)
        {
            string[] values = fileName.Split(new char[] { '_' });
            int month = Convert.ToInt32(values[3]);
            int day = Convert.ToInt32(values[4]);
            int year = Convert.ToInt32(values[2]);
            int fileHour = Convert.ToInt32(values[5].Remove(2));

            string[] timeParts = time.Split(new char[] { ':' });
            int hr = Convert.ToInt32(timeParts[0]);
            int min = Convert.ToInt32(timeParts[1]);
            int sec = Convert.ToInt32(timeParts[2]);

            return new DateTime(year, month, day, fileHour, hr, min, sec * 100);
        }

        /// <summary>
        /// Each comma-separated item goes through byte.Parse, so a blank item, non-numeric text or
        /// a value above 255 throws.
        /// </summary>
        private static List<byte> ParsePhasesInUse(string phasesStr)
        {
            List<byte> phasesInUse = new List<byte>(MaxPhases);

            string[] phasesHex = phasesStr.Split(new char[] { ',' });
            foreach (string hex in phasesHex)
                phasesInUse.Add(byte.Parse(hex));

            return phasesInUse;
        }
    }
}
