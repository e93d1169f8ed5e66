/*
 * Implements IAsyncResult around a wait handle, callback and state object supplied by the caller.
 * Completion is recorded only when InvokeCallback runs. It sets IsCompleted, signals the handle if
 * it is an AutoResetEvent or ManualResetEvent, and then calls the callback with this instance.
 */
#region Namespaces

using System;
using System.Threading;

#endregion

namespace Velvavex.LogTranslator
{
    [Serializable]
    public class AsyncResult : IAsyncResult
    {
        #region Variables

        private object asyncState;
        private bool completedSync;
        private bool isComplete;
        private WaitHandle waitHdl;
        private AsyncCallback callback;

        #endregion

        private AsyncResult() { }

        public AsyncResult(WaitHandle waitHdl, AsyncCallback cb)
        {
            this.waitHdl = waitHdl;
            callback = cb;
        }

        public AsyncResult(WaitHandle waitHdl, AsyncCallback cb, object state) 
            : this(waitHdl, cb)
        {
            asyncState = state;
        }

        /// <summary>
        /// Creates a result already marked complete without running InvokeCallback, so the handle
        /// is not signaled and the callback is not called.
        /// </summary>
        public AsyncResult(WaitHandle waitHdl, AsyncCallback cb, object state, bool isComplete, bool completedSync)
            : this(waitHdl, cb, state)
        {
            this.isComplete = isComplete;
            this.completedSync = completedSync;
        }

        #region Properties

        public object AsyncState
        {
            get { return asyncState; }
            set { asyncState = value; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return waitHdl; }
        }

        public bool CompletedSynchronously
        {
            get { return completedSync; }
            set { completedSync = value; }
        }

        public bool IsCompleted
        {
            get { return isComplete; }
        }

        public AsyncCallback Callback
        {
            get { return callback; }
        } 

        #endregion

        public void InvokeCallback()
        {
            isComplete = true;

            // A null handle or any other WaitHandle type is left unsignaled, but the callback
            // still runs; the handle is set before the callback, so a waiter can wake before the
            // callback finishes.
            AutoResetEvent resetEvt = waitHdl as AutoResetEvent;
            if (resetEvt != null)
            {
                resetEvt.Set();
            }
            else
            {
                ManualResetEvent manualEvt = waitHdl as ManualResetEvent;
                if (manualEvt != null)
                    manualEvt.Set();
            }

            if (callback != null)                
                callback(this);
        }
    }
}
