#region Namespaces

using System;
using System.Threading;

#endregion

namespace Velvavex.LogTranslator
{
    /// <summary>
    /// A minimal IAsyncResult whose completion is signaled by InvokeCallback.
    /// </summary>
    [Serializable]
    public class AsyncResult : IAsyncResult
    {
        #region Variables

        private object asyncState;
        private bool completedSync;
        private bool isComplete;
        private WaitHandle hwdl;
        private AsyncCallback callback;

        #endregion

        private AsyncResult() { }

        public AsyncResult(WaitHandle waitHwdl, AsyncCallback cb)
        {
            hwdl = waitHwdl;
            callback = cb;
        }

        public AsyncResult(WaitHandle waitHwdl, AsyncCallback cb, object state) 
            : this(waitHwdl, cb)
        {
            asyncState = state;
        }

        public AsyncResult(WaitHandle waitHwdl, AsyncCallback cb, object state, bool isComplete, bool completedSync)
            : this(waitHwdl, cb, state)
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
            get { return hwdl; }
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

        /// <summary>
        /// The completion flag is set before the handle is signaled and the callback is invoked, so
        /// waiters and the callback see IsCompleted as true.
        /// </summary>
        public void InvokeCallback()
        {
            isComplete = true;

            AutoResetEvent resetEvt = hwdl as AutoResetEvent;
            if (resetEvt != null)
            {
                resetEvt.Set();
            }
            else
            {
                // A handle that is neither kind of event is never signaled here, so waiters must
                // depend on the callback instead.
                ManualResetEvent manualEvt = hwdl as ManualResetEvent;
                if (manualEvt != null)
                    manualEvt.Set();
            }

            if (callback != null)                
                callback(this);
        }
    }
}
