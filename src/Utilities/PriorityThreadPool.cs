/*
 * Runs queued callbacks on a fixed set of background worker threads, taking them from a priority
 * queue. QueueUserWorkItem wraps a callback and its state, enqueues it under the queue's SyncRoot
 * lock, then raises a private counting semaphore by one. Each worker loops forever: it dequeues
 * under the same lock and blocks on the semaphore only when the queue is empty. EmptyQueue
 * disposes disposable states still waiting, clears the queue and sets the semaphore count to zero.
 */
using System;
using System.Collections;
using System.Threading;

namespace Velvavex.Utilities
{
	public class PriorityThreadPool
	{
		/// <summary>
		/// Both constructors reach the two-argument one, which overwrites this, so 20 matters only
		/// through the parameterless constructor.
		/// </summary>
		private readonly int _maxWorkerThreads = 20;
		private PriorityQueue _waitingCallbacks;
		private Semaphore _workerThreadNeeded;
		private ArrayList _workerThreads;
		/// <summary>
		/// Changed only through Interlocked calls in the workers; the getter reads it without a
		/// lock, so callers get a snapshot.
		/// </summary>
		private int _inUseThreads;

		public int MaxThreads
		{
			get { return _maxWorkerThreads; }
		}

		public int ActiveThreads
		{
			get { return _inUseThreads; }
		}

		public int WaitingCallbacks
		{
			get
			{
				lock (_waitingCallbacks.SyncRoot)
				{
					return _waitingCallbacks.Count;
				}
			}
		}

		public PriorityThreadPool() : this(ThreadPriority.Normal, 20)
		{
		}

		public PriorityThreadPool(ThreadPriority poolPriority, int maxThreads)
		{
			_maxWorkerThreads = maxThreads;

			_waitingCallbacks = new PriorityQueue();
			_workerThreads = new ArrayList();
			_inUseThreads = 0;

			// Create Semaphore
			_workerThreadNeeded = new Semaphore(0);

			// Create worker threads
			for(int i=0; i<_maxWorkerThreads; i++)
			{
				Thread workerThread = new Thread(new ThreadStart(ProcessQueuedItems));

				_workerThreads.Add(workerThread);

				// Configure worker thread
				workerThread.Name = "ManagedPoolThread #" + i.ToString();
				// Workers never leave their loop, so they are background threads and do not keep
				// the process alive after Main returns.
				workerThread.IsBackground = true;
				workerThread.Priority = poolPriority;
				workerThread.Start();
			}
		}

		public void QueueUserWorkItem(WaitCallback callback)
		{
			// (int)ThreadPriority.BelowNormal is the integer 1, used here only as a queue
			// priority, not as a thread priority.
			QueueUserWorkItem(callback, null, (int)ThreadPriority.BelowNormal);
		}
		public void QueueUserWorkItem(WaitCallback callback, int priority)
		{
			QueueUserWorkItem(callback, null, priority);
		}
		public void QueueUserWorkItem(WaitCallback callback, object state)
		{
			QueueUserWorkItem(callback, state, (int)ThreadPriority.BelowNormal);
		}
		public void QueueUserWorkItem(WaitCallback callback, object state, int priority)
		{
			// queue waiting callback
			WaitingCallback waiting = new WaitingCallback(callback, state);

			lock(_waitingCallbacks.SyncRoot)
			{
				_waitingCallbacks.Enqueue(priority, waiting);
			}

			// Raised after the lock is released; a woken worker checks the queue again under the
			// lock.
			_workerThreadNeeded.AddOne();
		}

		public void EmptyQueue()
		{
			lock (_waitingCallbacks.SyncRoot)
			{
				// fire disposal code for waiting callbacks waiting for execution
				try
				{
					foreach(object o in _waitingCallbacks)
					{
						WaitingCallback waiting = (WaitingCallback)o;
						waiting.Dispose();
					}
				}
				catch
				{
					// catch incase the WC class doesn't exist
					// this means the asyncing process has ended
				}

				// empty the queue
				_waitingCallbacks.Clear();

				// Drops the wake-ups counted for the removed items, so idle workers keep blocking
				// instead of waking to an empty queue.
				_workerThreadNeeded.Reset(0);
			}
		}

		void ProcessQueuedItems()
		{
			while (true)
			{
				// Find a callback, otherwise wait
				WaitingCallback callback = null;
				// A worker that dequeues without waiting leaves its semaphore unit unused. A later
				// wake-up can then find the queue empty, so the worker waits again instead of
				// running a null callback.
				while (callback == null)
				{
					lock (_waitingCallbacks.SyncRoot)
					{
						if (_waitingCallbacks.Count > 0)
						{
							callback = (WaitingCallback)_waitingCallbacks.Dequeue();
						}
					}

					if (callback == null)
						_workerThreadNeeded.WaitOne();
				}

				// Invoke delegate
				try
				{
					// monitor how many threads are running
					Interlocked.Increment(ref _inUseThreads);

					// execute callback
					callback.Callback(callback.State);
				}
				catch
				{
					// eat
				}
                finally
                {
                    // Runs even when the callback throws. Such exceptions are swallowed, so the
                    // worker goes on serving the queue.
                    Interlocked.Decrement(ref _inUseThreads);
                }
			}
		}

		#region WaitingCallback

		private class WaitingCallback : IDisposable
		{
			private WaitCallback _callback;
			private object _state;

			public WaitingCallback(WaitCallback callback, object state)
			{
				_callback = callback;
				_state = state;
			}

			public WaitCallback Callback
			{
				get { return _callback; }
			}

			public object State
			{
				get { return _state; }
			}

			/// <summary>
			/// Disposes only the state, and only when it implements IDisposable; the callback is
			/// never run.
			/// </summary>
			public void Dispose()
			{
				if (State is IDisposable)
					((IDisposable)State).Dispose();
			}
		}
		#endregion

		#region Semaphore

		private class Semaphore
		{
			private int _count;
			
			public Semaphore() : this(1)
			{
			}

			public Semaphore(int count)
			{
				if (count < 0)
					throw new ArgumentException("Semaphore must have a count of at least 0.", "count");

				_count = count;
			}
			
			public void AddOne()
			{
				V();
			}

			public void WaitOne()
			{
				P();
			}

			public void P()
			{
				lock(this)
				{
					// Pulse wakes a single waiter, and another thread may take the unit first, so
					// the count is tested again after each wake.
					while (!(_count > 0))
						Monitor.Wait(this);

					_count--;
				}
			}

			public void V()
			{
				lock(this)
				{
					_count++;
					
					// Pulse
					Monitor.Pulse(this);
				}
			}

			/// <summary>
			/// Sets the count without pulsing, so threads already blocked in P stay blocked.
			/// </summary>
			public void Reset(int count)
			{
				lock(this)
				{
					_count = count;
				}
			}
		}
		#endregion
	}
}
