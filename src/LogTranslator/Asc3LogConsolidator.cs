/*
 * Loads ASC3 log files in parallel and merges their events into one time-ordered list per signal.
 * The file-list constructor queues one thread-pool job per file, blocks on loadWaitHdl until a
 * shared counter reaches the file count, then rethrows any recorded load error. ConsolidateLogs
 * groups the loaded logs by SignalId and sorts each group by LogStart. It then queues one job per
 * signal, and each job appends every log's time-sorted events to that signal's list in
 * signalEventLookup. ConsolidateLogs waits on mergeWaitHdl the same way, then moves colliding
 * coordination events 10 ms later. The static CommonEvents groups decide which event types count
 * as one family when GetLastState searches backwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace Velvavex.LogTranslator
{
    public class Asc3LogConsolidator
    {
        /// <summary>
        /// Filled concurrently by DoLoadFile under a lock on itself, so logs land in completion
        /// order rather than file order; ConsolidateLogs re-sorts them per signal.
        /// </summary>
        List<Asc3LogData> rawData = new List<Asc3LogData>();
        long fileCnt = 0;
        /// <summary>
        /// Completion counter for load jobs, bumped with Interlocked in DoLoadFile's finally block
        /// so skipped and failed files still count toward fileCnt and the wait can end.
        /// </summary>
        long currentFileCnt = 0;
        System.Threading.ManualResetEvent loadWaitHdl = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Set by any failing load job; if several fail, each overwrites the last and only the one
        /// left is rethrown by the constructor.
        /// </summary>
        Exception fileLoadEx = null;

        /// <summary>
        /// Maps a signal id to its consolidated event list. Workers add keys and append under a
        /// lock on this dictionary, and the public getter hands out this live instance.
        /// </summary>
        Dictionary<string, List<Asc3EventEntry>> signalEventLookup = new Dictionary<string, List<Asc3EventEntry>>();
        /// <summary>
        /// Number of signal groups in the current consolidation; each DoEventConsolidation job
        /// increments currentCtrlCnt, and the job that brings it to this count sets mergeWaitHdl.
        /// </summary>
        long ctrlCnt = 0;
        long currentCtrlCnt = 0;
        System.Threading.ManualResetEvent mergeWaitHdl = new System.Threading.ManualResetEvent(false);
        Exception mergeEvtsEx = null;

        /// <summary>
        /// Takes already-built logs and copies the array's references into rawData, with no file
        /// reading or threading.
        /// </summary>
        public Asc3LogConsolidator(Asc3LogData[] rawLogs)
        {
            if (rawLogs == null ||
                rawLogs.Length < 1)
                throw new ArgumentNullException("Logs cannot be null and must have at least 1 log.");

            rawData.AddRange(rawLogs);
        }

        /// <summary>
        /// Load each ASC3 log file and prepare the events for consolidation
        /// </summary>
        /// <param name="files">The list of log files to process</param>
        public Asc3LogConsolidator(string[] files)
        {
            if (files == null ||
                files.Length < 1)
                throw new ArgumentNullException("Files cannot be null and must have at least 1 file.");  

            // Set before any job is queued, because a fast job compares currentFileCnt against it
            // in its finally block.
            fileCnt = files.Length;
            foreach (String file in files)
                ThreadPool.QueueUserWorkItem(DoLoadFile, file);

            // Blocks the calling thread until the last job has finished, whether it loaded,
            // skipped or failed its file.
            loadWaitHdl.WaitOne();

            if (fileLoadEx != null)
                throw fileLoadEx;

            Console.WriteLine("Finished loading files ({0})", rawData.Count);
        }

        /// <summary>
        /// A null file becomes a one-element array, passes the length check, and is skipped by
        /// DoLoadFile, leaving rawData empty.
        /// </summary>
        public Asc3LogConsolidator(string file)
            : this(new string[] { file })
        {      
        }

        public ReadOnlyCollection<Asc3LogData> RawData
        {
            // Wraps the live list, so later additions show through the wrapper.
            get { return new ReadOnlyCollection<Asc3LogData>(rawData); }
        }

        public Dictionary<string, List<Asc3EventEntry>> SignalEventLookup
        {
            get { return signalEventLookup; }
        }

        /// <summary>
        /// Create event lists for each signal and assign the events to the correct lists 
        /// </summary>
        public void ConsolidateLogs()
        {
            // Deferred query: Count() and the foreach each enumerate it, grouping rawData each
            // time. This overload never clears signalEventLookup, so events are appended to any
            // lists already present.
            IEnumerable<IGrouping<string, Asc3LogData>> rawGrouped = from log in rawData
                                                                     group log by log.SignalId into g
                                                                     select g;

            // Must be known before the first job is queued, since each job's finally block
            // compares the completed count with it.
            ctrlCnt = rawGrouped.Count();
            // Cleared so a second consolidation waits for its own workers and reports its own
            // failure, not a signal, count or error left over from an earlier run.
            mergeWaitHdl.Reset();
            currentCtrlCnt = 0;
            mergeEvtsEx = null;
            foreach (IGrouping<string, Asc3LogData> group in rawGrouped)
            {
                // Sorting by LogStart makes each signal's event blocks append oldest log first;
                // the scratch array spans the whole group because MergeSort indexes it by absolute
                // position.
                List<Asc3LogData> events = new List<Asc3LogData>(group);
                MergeSort(events, 
                    new CompareRawDateTime(), 
                    0, 
                    events.Count - 1, 
                    new Asc3LogData[events.Count]);

                // Each job works on a different signal key, but all share the dictionary, hence
                // the locks inside DoEventConsolidation.
                ThreadPool.QueueUserWorkItem(DoEventConsolidation, events);
            }

            // With no logs there are no groups and no job would ever set the handle, so waiting
            // would block forever.
            if (ctrlCnt > 0)
                mergeWaitHdl.WaitOne();

            if (mergeEvtsEx != null)
                throw mergeEvtsEx;

            // Per signal, a CoordCycleStateChange with Param 5 stamped the same as the entry
            // before it is moved 10 ms later, and following entries with that same original time
            // move too. Example: entries at t, t (the change), t, t+100 ms become t, t+10, t+10,
            // t+100; reaching t+100 clears cycleDt.
            foreach (String id in signalEventLookup.Keys)
            {
                Asc3EventEntry lastEvt = null;
                DateTime? cycleDt = null;

                foreach(Asc3EventEntry entry in signalEventLookup[id])
                {
                    if (lastEvt != null &&
                        entry.Event == Asc3EventType.CoordCycleStateChange &&
                        entry.Param == 5 &&
                        entry.Timestamp == lastEvt.Timestamp)
                    {
                        // Keeps the original tied time, taken before the shift, so later entries
                        // can be matched against it.
                        cycleDt = entry.Timestamp;
                        // Changes the entry object itself; entries seeded from initialStates are
                        // the caller's own objects, so the caller's lists see the shift too.
                        entry.Timestamp = entry.Timestamp.AddMilliseconds(10);
                    }
                    else if (lastEvt != null && cycleDt.HasValue && entry.Timestamp == cycleDt.Value)                    
                        entry.Timestamp = entry.Timestamp.AddMilliseconds(10);
                    else if (cycleDt.HasValue)
                        cycleDt = null;

                    lastEvt = entry;
                }
            }

            Console.WriteLine("Finished consolidating all logs");
        }

        /// <summary>
        /// Create event lists for each signal and assign the events to the correct lists 
        /// </summary>
        /// <param name="initialStates">This is initial event data that this log file is based 
        /// off of, and is considered an extension of the consolidated logs </param>
        public void ConsolidateLogs(Dictionary<string, List<Asc3EventEntry>> initialStates)
        {
            // Seeds each signal with a copy of the caller's list; DoEventConsolidation finds the
            // key already present and appends the logs' events after these seeded entries.
            signalEventLookup.Clear();

            // A null initialStates throws NullReferenceException here, after the dictionary has
            // already been cleared.
            foreach (String sig in initialStates.Keys)
            {
                List<Asc3EventEntry> evts = new List<Asc3EventEntry>(initialStates[sig]);
                signalEventLookup.Add(sig, evts);
            }

            ConsolidateLogs();
        }

        private void DoLoadFile(object obj)
        {
            // Convert.ToString turns a null object into an empty string, which is why the check
            // below tests obj rather than file.
            String file = Convert.ToString(obj);
            try
            {
                // A null name is skipped, and still counted in the finally block.
                if (obj == null)
                    return;

                if (File.Exists(file))
                {
                    FileInfo info = new FileInfo(file);

                    int initStateSz = Marshal.SizeOf(typeof(InitialStateRecord));
                    // Files shorter than one InitialStateRecord are reported on the console and
                    // skipped without setting fileLoadEx, so they do not fail the constructor.
                    if (info.Length < initStateSz)
                    {
                        Console.WriteLine(
                            "File '{0}' is not long enough to process.  Must be at least {1} bytes.",
                            file,
                            initStateSz);
                        return;
                    }

                    // Parsing runs outside the lock; only the list add is serialized.
                    Asc3LogData data = new Asc3LogData(file);

                    lock (rawData)
                    {
                        rawData.Add(data);
                    }
                }
                else
                {
                    // A missing file is turned into an exception so the catch below records it
                    // like any parse failure.
                    throw new Exception(String.Format("File '{0}' does not exist", file));
                }
            }
            catch (Exception e)
            {
                fileLoadEx = new FileLoadException("There was an error loading/parsing log file: " + file, e);
            }
            finally
            {
                // Runs on every exit path, early returns included, so each queued file is counted
                // exactly once toward fileCnt.
                Interlocked.Increment(ref currentFileCnt);

                if (Interlocked.Read(ref currentFileCnt) >= fileCnt)
                    loadWaitHdl.Set();
            }
        }

        private void DoEventConsolidation(Object obj)
        {
            List<Asc3LogData> events = (List<Asc3LogData>)obj;
            try
            {
                List<Asc3EventEntry> consolidatedEvents = new List<Asc3EventEntry>();
                // Registers a new list unless seeding already created one; the key comes from the
                // first log, and every log in the group shares that SignalId.
                lock (signalEventLookup)
                {
                    if (!signalEventLookup.ContainsKey(events[0].SignalId))
                        signalEventLookup.Add(events[0].SignalId, consolidatedEvents);
                }

                for (int i = 0; i < events.Count; i++)
                {
                    Asc3LogData log = events[i];
                    Asc3EventEntry[] evtsRaw = log.GetEvents();
                    List<Asc3EventEntry> evtMerger = evtsRaw.ToList();
                    // Each log's events are sorted alone and appended as a block; blocks from
                    // different logs are not interleaved, so the combined list is in time order
                    // only when each later log's events all follow the earlier log's.
                    MergeSort(evtMerger, new CompareWrappedDateTime(), 0, evtMerger.Count - 1, new Asc3EventEntry[evtMerger.Count]);

                    lock (signalEventLookup)
                    {
                        signalEventLookup[log.SignalId].AddRange(evtMerger);
                    }
                }

                Console.WriteLine("Finished consolidating logs for: " + events[0].SignalId);
            }
            catch (Exception ex)
            {
                if (events.Count > 0)
                    mergeEvtsEx = new FileLoadException("There was an error consolidating signal " + events[0].SignalId + " events: ", ex);
                else
                    mergeEvtsEx = new FileLoadException("There was an error consolidating a signals events: ", ex);
            }
            finally
            {
                // Counted in finally so a failing signal still lets ConsolidateLogs stop waiting.
                Interlocked.Increment(ref currentCtrlCnt);

                if (Interlocked.Read(ref currentCtrlCnt) >= ctrlCnt)
                    mergeWaitHdl.Set();
            }
        }

        /// <summary>
        /// Returns a new entry for initialStates[index], stamped initialDt with Param index + 1,
        /// unless the latest same-family entry for that Param is already that event, in which case
        /// it returns null. Example: index 2 gives Param 3.
        /// </summary>
        private Asc3EventEntry ProcessInitialEventStateGroup(
            Asc3EventType[] initialStates, 
            int index,
            String sig, 
            DateTime initialDt)
        {
            byte param = (byte)(index + 1);
            Asc3EventEntry lastEvt = GetLastState(initialStates[index], param, sig);
            if (lastEvt == null || lastEvt.Event != initialStates[index])
                return new Asc3EventEntry
                {
                    Event = initialStates[index],
                    Param = param,
                    Timestamp = initialDt
                };

            return null;
        }

        /// <summary>
        /// Get the last state for the provided event and parameter for a given signal
        /// </summary>
        /// <param name="currentEvt">The event to find last state for</param>
        /// <param name="param">The event parameter to find</param>
        /// <param name="signal">The signal id to look for</param>
        /// <returns>The event that has a match for the provided event and param</returns>
        private Asc3EventEntry GetLastState(Asc3EventType currentEvt, byte param, string signal)
        {
            // Returns null for an unknown signal, when a PowerOn or PowerOff is reached first, or
            // when no entry with this param belongs to currentEvt's family.
            if (!signalEventLookup.ContainsKey(signal))
                return null;

            List<Asc3EventEntry> evts = null;
            lock (signalEventLookup)
            {
                evts = signalEventLookup[signal];
            }

            // Matching by family means a search for PhaseGreen also accepts an earlier PhaseYellow
            // or PhaseRedClear on the same param.
            Asc3EventType[] commons = GetCommonEvents(currentEvt);           
            for (int i = evts.Count - 1; i >= 0; i--)
            {
                Asc3EventEntry evt = evts[i];

                //If PowerOn && PowerOff then break because the controller must go through a power outage
                //which resets the statuses
                if (evt.Event == Asc3EventType.PowerOn ||
                    evt.Event == Asc3EventType.PowerOff)
                    return null;

                if (evt.Param == param && commons.Contains(evt.Event))
                    return evt;
            }

            return null;
        }

        /// <summary>
        /// Returns the Param of the latest entry of exactly currentEvt, or null if there is none or
        /// if any PowerOn or PowerOff is stamped later. When several entries share that latest
        /// time, the first in list order wins.
        /// </summary>
        private byte? GetLastParam(Asc3EventType currentEvt, string signal)
        {
            if (!signalEventLookup.ContainsKey(signal))
                return null;

            List<Asc3EventEntry> evts = null;
            lock (signalEventLookup)
            {
                evts = signalEventLookup[signal];
            }

            // Lazy filter; Count, Max and FirstOrDefault each enumerate evts again.
            IEnumerable<Asc3EventEntry> sorted = evts.Where(e => e.Event == currentEvt);
            if (sorted.Count() > 0)
            {
                DateTime maxDt = sorted.Max(e => e.Timestamp);
                int powerCnt = evts.Count(e => e.Timestamp > maxDt && 
                    (e.Event == Asc3EventType.PowerOn || e.Event == Asc3EventType.PowerOff));

                if (powerCnt == 0)
                {
                    Asc3EventEntry evt = sorted.FirstOrDefault(e => e.Timestamp == maxDt);
                    if (evt != null)
                        return evt.Param;
                }
            }

            return null;
        }

        /// <summary>
        /// Recursive top-down merge sort over the inclusive range fromPos..toPos, using the
        /// non-generic IList so both logs and event entries can be sorted. An empty list passes
        /// toPos = -1 and returns at once.
        /// </summary>
        private static void MergeSort(IList list, IComparer comparer, int fromPos, int toPos, Object[] scratch)
        {
            // Base case: fromPos come before toPos then all done!
            if (fromPos < toPos)
            {
                // Split the list in two - schoose the mid point - splitting feels more
                // natural if the upper is always bigger than the lower.
                int mid = (fromPos + toPos) / 2;

                // Sort the lower half of the list.
                MergeSort(list, comparer, fromPos, mid, scratch);

                // Sort the upper half of the list.
                MergeSort(list, comparer, mid + 1, toPos, scratch);

                // Now copy both halfs into the scratch space in sorted order

                // Loop variables to walk thru the lists.
                int low = fromPos;
                // Example: [3,1,2] splits at mid 1; the left half becomes [1,3], then merging with
                // [2] writes 1, 2, 3 into scratch before the copy back.
                int high = mid + 1;

                // Copy items from lower or upper, whichever is "smaller"
                for (int i = fromPos; i <= toPos; i++)
                {
                    if (low <= mid)
                    {
                        if (high > toPos)
                        {
                            // The upper don't have any items left so just take low
                            scratch[i] = list[low];
                            low = low + 1;
                        }
                        else
                        {
                            // Compare the items and take the smallest one
                            if (comparer.Compare(list[low], list[high]) > 0)
                            {
                                scratch[i] = list[high];
                                high = high + 1;
                            }
                            else
                            {
                                // Equal items land here and take from the lower half first, which
                                // keeps the sort stable so equal timestamps keep their input
                                // order.
                                scratch[i] = list[low];
                                low = low + 1;
                            }
                        }
                    }
                    else
                    {
                        // The lower don't have any elements left, so just take the upper
                        scratch[i] = list[high];
                        high = high + 1;
                    }
                }

                // Now copy the sorted list back into the original array.
                for (int i = fromPos; i <= toPos; i++)
                {
                    list[i] = scratch[i];
                }
            }
        }

        /// <summary>
        /// Returns the common events that belong with the provided event type.
        /// Example: OverlapGreen, OverlapYellow, OverlapRedClear are common events.
        /// </summary>
        /// <param name="evt">The event to match to</param>
        /// <returns>An array of common events</returns>
        private static Asc3EventType[] GetCommonEvents(Asc3EventType evt)
        {
            // Groups are scanned in CommonEvents order and the first one containing evt wins; an
            // event in no group gets a one-element array, so it matches only itself.
            foreach (Asc3EventType[] evts in CommonEvents)
            {
                if (evts.Contains(evt))
                    return evts;
            }

            return new Asc3EventType[] { evt };
        }

        /// <summary>
        /// Includes default(Asc3EventType), the enum's zero value, so GetCommonEvents treats that
        /// value as part of this family.
        /// </summary>
        public static readonly Asc3EventType[] CommonPhaseEvents = new Asc3EventType[] 
        { 
            default(Asc3EventType),
            Asc3EventType.PhaseGreen, 
            Asc3EventType.PhaseYellow, 
            Asc3EventType.PhaseRedClear
        };

        public static readonly Asc3EventType[] CommonPedEvents = new Asc3EventType[] 
        { 
            Asc3EventType.PedOff, 
            Asc3EventType.PedWalk, 
            Asc3EventType.PedClear 
        };

        public static readonly Asc3EventType[] CommonDetectorEvents = new Asc3EventType[] 
        { 
            Asc3EventType.DetectorOff, 
            Asc3EventType.DetectorOn 
        };

        public static readonly Asc3EventType[] CommonOverlapEvents = new Asc3EventType[] 
        { 
            Asc3EventType.OverlapOff, 
            Asc3EventType.OverlapGreen, 
            Asc3EventType.OverlapGreenExt, 
            Asc3EventType.OverlapYellow, 
            Asc3EventType.OverlapRedClear 
        };

        public static readonly Asc3EventType[] CommonPreemptEvents = new Asc3EventType[] 
        { 
            Asc3EventType.PreemptActive, 
            Asc3EventType.PreemptOff 
        };

        public static readonly Asc3EventType[] CommonPhaseHoldEvents = new Asc3EventType[] 
        { 
            Asc3EventType.PhaseHoldApplied,
            Asc3EventType.PhaseHoldReleased
        };

        public static readonly Asc3EventType[] CommonPedCallEvents = new Asc3EventType[] 
        { 
            Asc3EventType.PedCallOnPhase,
            Asc3EventType.PedCallCleared
        };

        /// <summary>
        /// Assigned in the static constructor; its order decides which group GetCommonEvents
        /// returns first.
        /// </summary>
        public static readonly Asc3EventType[][] CommonEvents;

        /// <summary>
        /// Sixteen entries from Split1Change to Split16Change, so index i holds the type for split
        /// i + 1.
        /// </summary>
        public static readonly Asc3EventType[] SplitChangeEvents = new Asc3EventType[]
        {
            Asc3EventType.Split1Change,
            Asc3EventType.Split2Change,
            Asc3EventType.Split3Change,
            Asc3EventType.Split4Change,
            Asc3EventType.Split5Change,
            Asc3EventType.Split6Change,
            Asc3EventType.Split7Change,
            Asc3EventType.Split8Change,
            Asc3EventType.Split9Change,
            Asc3EventType.Split10Change,
            Asc3EventType.Split11Change,
            Asc3EventType.Split12Change,
            Asc3EventType.Split13Change,
            Asc3EventType.Split14Change,
            Asc3EventType.Split15Change,
            Asc3EventType.Split16Change
        };

        /// <summary>
        /// Static field initializers run before this body, so the group arrays are already built
        /// when they are collected here.
        /// </summary>
        static Asc3LogConsolidator()
        {
            CommonEvents = new Asc3EventType[][] 
            { 
                Asc3LogConsolidator.CommonPhaseEvents, 
                Asc3LogConsolidator.CommonPedEvents,
                Asc3LogConsolidator.CommonDetectorEvents,
                Asc3LogConsolidator.CommonOverlapEvents,
                Asc3LogConsolidator.CommonPreemptEvents,
                Asc3LogConsolidator.CommonPhaseHoldEvents,
                Asc3LogConsolidator.CommonPedCallEvents
            };
        }

        /// <summary>
        /// Orders logs by LogStart; used to sort each signal's group before its events are
        /// appended.
        /// </summary>
        private class CompareRawDateTime : IComparer
        {
            public int Compare(object x, object y)
            {
                Asc3LogData logX = (Asc3LogData)x;
                Asc3LogData logY = (Asc3LogData)y;
                return DateTime.Compare(logX.LogStart, logY.LogStart);
            }
        }

        /// <summary>
        /// Orders event entries by Timestamp, to sort the events within one log.
        /// </summary>
        private class CompareWrappedDateTime : IComparer
        {
            public int Compare(object x, object y)
            {
                Asc3EventEntry evtX = (Asc3EventEntry)x;
                Asc3EventEntry evtY = (Asc3EventEntry)y;
                return DateTime.Compare(evtX.Timestamp, evtY.Timestamp);
            }
        }
    }
}
