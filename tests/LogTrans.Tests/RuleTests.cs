/*
 * Checks the rules beneath the jobs: Asc3LogData decoding a log written by Logs.WriteDat,
 * Asc3LogConsolidator merging, ordering, seeding and repeating its work, loading with a null name,
 * and PriorityQueue order with its copy and synchronized wrapper. Consolidation inputs are built
 * in memory with Log and Evt, whose times are offsets from one fixed Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velvavex.Utilities;
using Xunit;

namespace Velvavex.LogTranslator.Tests
{
    /// <summary>
    /// The rules the jobs rest on: decoding, consolidation and the work queue's order.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Evt adds its seconds to this moment, so expected times read as Start plus an offset.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 12, 14, 8, 0, 0);

        [Fact]
        public void DatFileDecodesHeaderInitialStateAndEvents()
        {
            // 116 bytes is the initial state size WriteDat fills with zeros when none is given;
            // only the bytes set below are checked.
            byte[] initial = new byte[116];
            initial[0] = 3;        // PhaseStates[0]
            initial[80] = 0x01;    // Offset, big-endian
            initial[81] = 0x02;
            initial[112] = 0x00;   // Splits[15], big-endian
            initial[113] = 0x1E;
            initial[114] = 4;      // CoordCycleState
            // Param 10 is the header delimiter; code 64 is out of range and dropped
            string file = Logs.WriteDat(Logs.NewFolder(), "ASC3_1_2026_12_14_0800.DAT", "12:34:5", initial,
                8, 10, 0x0102, 64, 1, 3, 38, 0, 7);

            Asc3LogData log = new Asc3LogData(file);

            Assert.Equal("ASC3_1_2026_12_14_0800.DAT", log.FileName);
            Assert.Equal("127.0.0.1", log.SignalId);
            Assert.Equal("00-0A-0B-0C-0D-0E", log.MacAddress);
            Assert.Equal(new byte[] { 2, 4, 6, 8 }, log.PhasesInUse);
            // Hour 08 from the name plus "12:34:5" (12 min, 34 s, 5 tenths) gives 08:12:34.500.
            Assert.Equal(new DateTime(2026, 12, 14, 8, 12, 34, 500), log.LogStart);
            Assert.Equal(3, log.InitialStates.PhaseStates[0]);
            // Bytes 0x01 then 0x02 read big-endian give 0x0102, that is 258; Splits[15] reads 0x00
            // 0x1E as 30 the same way.
            Assert.Equal(0x0102, log.InitialStates.Offset);
            Assert.Equal(30, log.InitialStates.Splits[15]);
            Assert.Equal(4, log.InitialStates.CoordCycleState);
            // An event's last two bytes count tenths after LogStart, high byte first: 0x0102 is
            // 258 tenths, so DetectorOn lands 25.8 s after 08:12:34.5 at 08:13:00.3, and PowerOff
            // 0.7 s after at 08:12:35.2. GetEvents keeps file order, and the code 64 event is
            // absent.
            Assert.Equal(
                new[] { "DetectorOn 10 08:13:00.300", "PowerOff 0 08:12:35.200" },
                log.GetEvents().Select(e => e.Event + " " + e.Param + " " + e.Timestamp.ToString("HH:mm:ss.fff")));
        }

        [Fact]
        public void ConsolidateMergesEachSignalsLogsInStartOrder()
        {
            Asc3LogData later = Log("sig-a", Start.AddHours(1), Evt(3603, Asc3EventType.PhaseGreen), Evt(3601, Asc3EventType.PhaseYellow));
            Asc3LogData earlier = Log("sig-a", Start, Evt(2, Asc3EventType.PowerOn));
            Asc3LogData other = Log("sig-b", Start, Evt(0, Asc3EventType.PowerOff));
            // The logs are passed out of start order, with another signal between them.
            Asc3LogConsolidator consolidator = new Asc3LogConsolidator(new[] { later, other, earlier });

            consolidator.ConsolidateLogs();

            Assert.Equal(new[] { "sig-a", "sig-b" }, consolidator.SignalEventLookup.Keys.OrderBy(k => k));
            // sig-a's earlier log comes first, and inside the later log the 3601 s event precedes
            // the 3603 s one, so events end in time order, not file order.
            Assert.Equal(
                new[] { Start.AddSeconds(2), Start.AddHours(1).AddSeconds(1), Start.AddHours(1).AddSeconds(3) },
                consolidator.SignalEventLookup["sig-a"].Select(e => e.Timestamp));
        }

        [Fact]
        public void CoordCycleChangeAtTheSameTimeMovesTenMillisecondsLater()
        {
            Asc3LogConsolidator consolidator = new Asc3LogConsolidator(new[] { Log("sig-a", Start,
                Evt(0, Asc3EventType.PhaseGreen),
                Evt(0, Asc3EventType.CoordCycleStateChange, 5),
                Evt(0, Asc3EventType.PedWalk),
                Evt(1, Asc3EventType.PedClear),
                Evt(1, Asc3EventType.CoordCycleStateChange, 4)) });

            consolidator.ConsolidateLogs();

            DateTime shifted = Start.AddMilliseconds(10);
            // Of the three events at Start, one is expected to stay and two to move 10 ms later,
            // while the coordination change at one second, sharing its time with PedClear, keeps
            // its time.
            Assert.Equal(
                new[] { Start, shifted, shifted, Start.AddSeconds(1), Start.AddSeconds(1) },
                consolidator.SignalEventLookup["sig-a"].Select(e => e.Timestamp));
        }

        [Fact]
        public void SeededConsolidationAppendsAfterCopiesOfTheSeeds()
        {
            List<Asc3EventEntry> seed = new List<Asc3EventEntry> { Evt(-60, Asc3EventType.PowerOn) };
            Asc3LogConsolidator consolidator = new Asc3LogConsolidator(new[] { Log("sig-a", Start, Evt(0, Asc3EventType.PhaseGreen)) });

            consolidator.ConsolidateLogs(new Dictionary<string, List<Asc3EventEntry>> { { "sig-a", seed } });

            Assert.Equal(
                new[] { Asc3EventType.PowerOn, Asc3EventType.PhaseGreen },
                consolidator.SignalEventLookup["sig-a"].Select(e => e.Event));
            // The caller's seed list still holds one entry, so consolidation appends to copies and
            // leaves the given lists unchanged.
            Assert.Single(seed);
        }

        [Fact]
        public void SecondConsolidationWaitsForEverySignal()
        {
            Asc3LogData[] logs = Enumerable.Range(0, 32)
                .Select(i => Log("sig-" + i, Start, Enumerable.Range(0, 2000).Select(s => Evt(s, Asc3EventType.PhaseGreen)).ToArray()))
                .ToArray();
            Asc3LogConsolidator consolidator = new Asc3LogConsolidator(logs);
            consolidator.ConsolidateLogs();

            // The second call runs over the same raw logs with an empty seed map.
            consolidator.ConsolidateLogs(new Dictionary<string, List<Asc3EventEntry>>());

            Assert.Equal(32, consolidator.SignalEventLookup.Count);
            // Each of the 32 signals is expected with exactly 2000 events: none missing or short
            // when the call returns, and none doubled by the first call's result.
            Assert.All(consolidator.SignalEventLookup.Values, evts => Assert.Equal(2000, evts.Count));
        }

        [Fact]
        public void NullFileNameIsSkippedWithoutHanging()
        {
            // The cast picks the file-name constructor; the 10 s wait turns a hang into a failed
            // test instead of a blocked run.
            Task<Asc3LogConsolidator> load = Task.Run(() => new Asc3LogConsolidator((string)null));

            Assert.True(load.Wait(TimeSpan.FromSeconds(10)));
            Assert.Empty(load.Result.RawData);
        }

        [Fact]
        public void PriorityQueueDequeuesHighestPriorityFirst()
        {
            PriorityQueue queue = new PriorityQueue();
            int[] priorities = { 3, 9, 1, 7, 5, 8, 2 };
            foreach (int priority in priorities)
                queue.Enqueue(priority, "p" + priority);
            // The copy is taken before any dequeue and keeps all seven entries.
            PriorityQueue copy = new PriorityQueue(queue);
            // The wrapper works on the same queue, so dequeuing through it empties the original
            // too.
            PriorityQueue synced = PriorityQueue.Synchronize(queue);

            List<object> order = new List<object>();
            while (synced.Count > 0)
                order.Add(synced.Dequeue());

            // The expected order is p9, p8, p7, p5, p3, p2, p1.
            Assert.Equal(priorities.OrderByDescending(p => p).Select(p => "p" + p), order);
            Assert.True(synced.IsSynchronized);
            Assert.Empty(queue);
            Assert.Equal(priorities.Length, copy.Count);
        }

        private static Asc3LogData Log(string signal, DateTime start, params Asc3EventEntry[] events)
        {
            return new Asc3LogData(signal, start, events, new InitialStateRecord());
        }

        private static Asc3EventEntry Evt(int seconds, Asc3EventType type, byte param = 1)
        {
            // Negative seconds give events before Start, as the seed test uses.
            return new Asc3EventEntry { Timestamp = Start.AddSeconds(seconds), Event = type, Param = param };
        }
    }
}
