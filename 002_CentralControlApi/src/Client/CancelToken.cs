/*
 * Gives the whole program one shared cancellation point. A lazily created singleton hands out the
 * static CancellationTokenSource through Get. Cancel both signals that source and raises
 * CancelEvent.
 */
using System;
using System.Threading;

namespace CentralControlApi.Client
{
    public class CancelToken
    {
        /// <summary>
        /// Static, so an instance made with the public constructor still hands out this same
        /// source.
        /// </summary>
        public static CancellationTokenSource ProgramCancel = new CancellationTokenSource();

        private static CancelToken _instance;
        private static readonly object _createLockObj = new object();
        public event EventHandler CancelEvent;

        public static CancelToken GetInstance()
        {
            if (_instance == null)
            {
                lock (_createLockObj)
                {
                    if (_instance == null)
                    {
                        _instance = new CancelToken();
                    }
                }
            }
            return _instance;
        }

        public CancelToken()
        {

        }

        public CancellationTokenSource Get()
        {
            return ProgramCancel;
        }

        public void Cancel()
        {
            // The source is cancelled before the event fires, so handlers already see the token as
            // cancelled.
            ProgramCancel.Cancel();
            CancelEvent?.Invoke(this, new EventArgs());
        }
    }
}
