/*
 * Adapts a WPF Dispatcher to IDispatcher, queuing each delegate to run asynchronously on that
 * dispatcher's thread.
 */
using System.Windows.Threading;

namespace FenroRo.Library
{
    internal class UiDispatcher : IDispatcher
    {
        private readonly Dispatcher _dispatcher;

        public UiDispatcher(System.Windows.Threading.Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// The returned DispatcherOperation is discarded, so callers cannot track the queued call.
        /// </summary>
        public void BeginInvoke(System.Delegate method, params object[] args)
        {
            _dispatcher.BeginInvoke(method, args);
        }
    }
}
