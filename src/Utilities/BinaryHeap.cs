using System;
using System.Collections;

namespace Velvavex.Utilities
{
	/// <summary>
	/// A binary max-heap of values keyed by an int priority: Remove always returns the value with
	/// the highest priority. It is not thread-safe; lock SyncRoot or use Synchronize.
	/// </summary>
	public class BinaryHeap : ICollection
	{
		private ArrayList _entries = new ArrayList();
		private object _syncRoot = new object();

		/// <summary>
		/// Adds a value to the heap.
		/// </summary>
		/// <param name="priority">The priority of the value to add.</param>
		/// <param name="value">The value to add.</param>
		public virtual void Insert(int priority, object value)
		{
			int i = _entries.Add(new HeapEntry(priority, value));

			// Move the new entry up while its parent has a lower priority
			while (i > 0 && Entry((i - 1) / 2).Priority < priority)
			{
				Swap(i, (i - 1) / 2);
				i = (i - 1) / 2;
			}
		}

		/// <summary>
		/// Removes the value with the highest priority.
		/// </summary>
		/// <returns>The value with the highest priority.</returns>
		public virtual object Remove()
		{
			if (_entries.Count == 0)
				throw new InvalidOperationException("The heap is empty.");

			object value = Entry(0).Value;

			// The last entry takes the root's place and moves down below its larger child
			int last = _entries.Count - 1;
			Swap(0, last);
			_entries.RemoveAt(last);

			int i = 0;
			while (true)
			{
				int largest = i;
				int left = 2 * i + 1;
				int right = left + 1;
				if (left < _entries.Count && Entry(left).Priority > Entry(largest).Priority)
					largest = left;
				if (right < _entries.Count && Entry(right).Priority > Entry(largest).Priority)
					largest = right;
				if (largest == i)
					break;

				Swap(i, largest);
				i = largest;
			}

			return value;
		}

		/// <summary>
		/// Empties the heap.
		/// </summary>
		public virtual void Clear()
		{
			_entries.Clear();
		}

		/// <summary>
		/// Returns a new heap holding the same entries.
		/// </summary>
		public virtual BinaryHeap Clone()
		{
			BinaryHeap heap = new BinaryHeap();
			heap._entries = (ArrayList)_entries.Clone();
			return heap;
		}

		/// <summary>
		/// Copies the values, in heap order, into the array.
		/// </summary>
		public virtual void CopyTo(Array array, int index)
		{
			foreach (HeapEntry entry in _entries)
				array.SetValue(entry.Value, index++);
		}

		public virtual bool IsSynchronized
		{
			get { return false; }
		}

		public virtual int Count
		{
			get { return _entries.Count; }
		}

		public virtual object SyncRoot
		{
			get { return _syncRoot; }
		}

		/// <summary>
		/// Gets an enumerator over the values. The priority is not taken in account by the enumerator.
		/// </summary>
		public virtual IEnumerator GetEnumerator()
		{
			object[] values = new object[_entries.Count];
			CopyTo(values, 0);
			return values.GetEnumerator();
		}

		/// <summary>
		/// Gets a synchronized (thread-safe) wrapper for the heap.
		/// </summary>
		/// <param name="heap">The BinaryHeap to synchronize</param>
		/// <returns>A synchronized BinaryHeap</returns>
		public static BinaryHeap Synchronize(BinaryHeap heap)
		{
			if (heap is SyncBinaryHeap)
				return heap;

			return new SyncBinaryHeap(heap);
		}

		private HeapEntry Entry(int index)
		{
			return (HeapEntry)_entries[index];
		}

		private void Swap(int a, int b)
		{
			object tmp = _entries[a];
			_entries[a] = _entries[b];
			_entries[b] = tmp;
		}

		private class HeapEntry
		{
			public readonly int Priority;
			public readonly object Value;

			public HeapEntry(int priority, object value)
			{
				Priority = priority;
				Value = value;
			}
		}

		/// <summary>
		/// Synchronized wrapper for the BinaryHeap: every member locks the wrapped heap's SyncRoot.
		/// </summary>
		public class SyncBinaryHeap : BinaryHeap
		{
			private BinaryHeap _heap;

			internal SyncBinaryHeap(BinaryHeap heap)
			{
				_heap = heap;
			}

			public override void Insert(int priority, object value)
			{
				lock (_heap.SyncRoot) { _heap.Insert(priority, value); }
			}

			public override object Remove()
			{
				lock (_heap.SyncRoot) { return _heap.Remove(); }
			}

			public override void Clear()
			{
				lock (_heap.SyncRoot) { _heap.Clear(); }
			}

			public override BinaryHeap Clone()
			{
				lock (_heap.SyncRoot) { return new SyncBinaryHeap(_heap.Clone()); }
			}

			public override void CopyTo(Array array, int index)
			{
				lock (_heap.SyncRoot) { _heap.CopyTo(array, index); }
			}

			public override bool IsSynchronized
			{
				get { return true; }
			}

			public override int Count
			{
				get { lock (_heap.SyncRoot) { return _heap.Count; } }
			}

			public override object SyncRoot
			{
				get { return _heap.SyncRoot; }
			}

			public override IEnumerator GetEnumerator()
			{
				lock (_heap.SyncRoot) { return _heap.GetEnumerator(); }
			}
		}
	}
}
