using System;
using System.Collections;

namespace Velvavex.Utilities
{
	/// <summary>
	/// A queue of objects keyed by an int priority and backed by a binary heap. It is not
	/// thread-safe; lock SyncRoot or use Synchronize.
	/// </summary>
	public class PriorityQueue : ICollection
	{
		private BinaryHeap _heap;

		/// <summary>
		/// Initializes a new instance of the PriorityQueue class.
		/// </summary>
		public PriorityQueue()
		{
			_heap = new BinaryHeap();
		}

		/// <summary>
		/// Initializes a new instance of the PriorityQueue class.
		/// </summary>
		/// <param name="queue">A PriorityQueue. All of the elements are copied.</param>

		public PriorityQueue(PriorityQueue queue)
		{
			_heap = queue._heap.Clone();
		}

		/// <summary>
		/// Adds an entry to the queue.
		/// </summary>
		/// <param name="priority">The priority of the value to add.</param>
		/// <param name="value">The value to add.</param>
		public virtual void Enqueue(int priority, object value)
		{
			_heap.Insert(priority, value);
		}

		/// <summary>
		/// Removes the first item from the queue.
		/// </summary>
		/// <returns>The first object in the queue.</returns>
		public virtual object Dequeue()
		{
			return _heap.Remove();
		}

		/// <summary>
		/// Empties the queue.
		/// </summary>
		public virtual void Clear()
		{
			_heap.Clear(); 
		}
    
		public virtual void CopyTo(Array array, int index)
		{
			_heap.CopyTo(array, index);
		}

		public virtual bool IsSynchronized
		{
			get
			{
				return _heap.IsSynchronized;
			}
		}

		public virtual int Count
		{
			get 
			{
				return _heap.Count; 
			}

		}

		/// <summary>
		/// Gets an object that can be used to synchronize access to the Queue.
		/// </summary>
		public object SyncRoot
		{
			get
			{
				return _heap.SyncRoot;
			}
		}

		/// <summary>
		/// Gets an enumerator that iterates through the Queue. The priority is not taken in account by the enumerator.
		/// </summary>
		/// <returns>Ann enumerator that iterates through the Queue</returns>
		public IEnumerator GetEnumerator()
		{
			return _heap.GetEnumerator();
		}
    
		/// <summary>
		/// Gets a synchronized (thread-safe) wrapper for the Queue.
		/// </summary>
		/// <param name="queue">The PriorityQueue to synchronize</param>
		/// <returns>A synchronized PriorityQueue</returns>
		public static PriorityQueue Synchronize(PriorityQueue queue)
		{
			// An already synchronized queue is returned as is, so wrappers never nest.
			if (queue is SyncPriorityQueue)
				return queue;

			return new SyncPriorityQueue(queue);
		}

		/// <summary>
		/// Synchronized wrapper for the PriorityQueue.
		/// </summary>

		public class SyncPriorityQueue : PriorityQueue
		{
			internal SyncPriorityQueue(PriorityQueue queue)
			{
				// The wrapper takes the source queue's heap reference instead of copying its
				// entries.
				_heap = queue._heap;
				if (! (_heap is BinaryHeap.SyncBinaryHeap))
				{
					_heap = BinaryHeap.Synchronize(_heap);
				}
			}
		}
	}
}
