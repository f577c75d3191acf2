/*
 * Posts callbacks to the WPF UI thread through an interface, so callers can swap the dispatcher
 * for something else.
 */
using System.Threading;
using System.Windows;

namespace CentralController.Services
{
    /// <summary>
    /// Posts work to the UI thread.
    /// </summary>
    public interface IAsyncContext
    {
        void AsyncPost(SendOrPostCallback callback, object state);
    }

    public class AsyncContext : IAsyncContext
    {
        public void AsyncPost(SendOrPostCallback callback, object state)
        {
            // BeginInvoke returns at once; the callback runs later on the dispatcher thread, with
            // state as its argument.
            Application.Current.Dispatcher.BeginInvoke(callback, state);
        }
    }
}
