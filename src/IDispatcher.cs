namespace FenroRo.Library
{
    /// <summary>
    /// Runs Adapter's event handlers on the caller's chosen thread. BeginInvoke queues the call
    /// and returns before it runs.
    /// </summary>
    public interface IDispatcher
    {
        void BeginInvoke(System.Delegate method, params object[] args);
    }
}
