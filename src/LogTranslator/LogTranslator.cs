using System;
using System.Runtime.InteropServices;
using System.Data.OleDb;

namespace Velvavex.LogTranslator
{
   /// <summary>
   /// Values count up from 0 in declaration order, so reordering changes how stored numbers map.
   /// </summary>
   public enum CoordState
   {
      Free,
      InStep,
      TransitionAdding,
      TransitionSubtracting,
      TransitionDwell,
      LocalZero,
      Pickup
   };

   /// <summary>
   /// The event codes of the log's event records, counted from 1; 0 is a phase's off state, and
   /// codes up to 63 without a name are kept as numbers.
   /// </summary>
   public enum Asc3EventType
   {
      PhaseGreen = 1,
      PhaseYellow,
      PhaseRedClear,
      PedOff,
      PedWalk,
      PedClear,
      DetectorOff,
      DetectorOn,
      OverlapOff,
      OverlapGreen,
      OverlapGreenExt,
      OverlapYellow,
      OverlapRedClear,
      PreemptActive,
      PreemptOff,
      PhaseHoldApplied,
      PhaseHoldReleased,
      PedCallOnPhase,
      PedCallCleared,
      CoordCycleStateChange,
      Split1Change,
      Split2Change,
      Split3Change,
      Split4Change,
      Split5Change,
      Split6Change,
      Split7Change,
      Split8Change,
      Split9Change,
      Split10Change,
      Split11Change,
      Split12Change,
      Split13Change,
      Split14Change,
      Split15Change,
      Split16Change,
      PowerOn,
      PowerOff
   };

   /// <summary>
   /// One decoded event: its time, its code and its parameter (a phase, detector, overlap or
   /// other number, depending on the code).
   /// </summary>
   public class Asc3EventEntry
   {
      public DateTime Timestamp { get; set; }
      public Asc3EventType Event { get; set; }
      public byte Param { get; set; }
   }

   /// <summary>
   /// Four packed bytes per entry, read in field order from the log.
   /// </summary>
   [StructLayout(LayoutKind.Sequential, Pack = 1)]
   public struct EventRecord
   {
      public byte EventCode;
      public byte Assignment;
      public UInt16 TimeStamp;
   };

   /// <summary>
   /// Pack = 1 removes padding so the layout matches the log bytes: 16 + 16 + 8 + 8 + 16 + 14 + 1 +
   /// 1 + 2 + 32 + 2 = 116 bytes.
   /// </summary>
   [StructLayout(LayoutKind.Sequential, Pack = 1)]
   public struct InitialStateRecord
   {
      /// <summary>
      /// SizeConst must stay 16; marshalling a managed array of another length into this struct
      /// fails.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
      public byte[] PhaseStates;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
      public byte[] PedStates;
      public UInt64 DetectorStates;
      public UInt64 DetectorFailures;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
      public byte[] OverlapStates;
      public UInt16 ActivePreempt;
      public UInt16 PhaseHold;
      public UInt16 PedCall;
      public UInt16 PhaseMinComplete;
      public UInt16 PhaseGapOut;
      public UInt16 PhaseMaxOut;
      public UInt16 PhaseForceOff;
      public byte Pattern;
      public byte CycleLength;
      public UInt16 Offset;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
      public UInt16[] Splits;
      public byte CoordCycleState;
      public byte Reserved;
   };
}
