/*
 * Provides a minimal logger that writes each line to System.Diagnostics.Trace, prefixed with its
 * level and the full name of the class that requested the logger.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace FenroRo.Library.Logging
{
    public interface ILog
    {
        void Trace(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public static class LogProvider
    {
        /// <summary>
        /// Returns a logger named after the class that calls this method. Each line goes to
        /// System.Diagnostics.Trace with its level and that name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILog GetCurrentClassLogger()
        {
            // Frame 0 is this method and frame 1 is its caller. NoInlining keeps this method as
            // its own frame, though an inlined caller could still report the class it was inlined
            // into.
            var type = new StackFrame(1, false).GetMethod().DeclaringType;
            return new TraceLog(type.FullName);
        }

        private class TraceLog : ILog
        {
            private readonly string _name;

            public TraceLog(string name)
            {
                _name = name;
            }

            public void Trace(string message) => Write("TRACE", message);
            public void Info(string message) => Write("INFO", message);
            public void Warn(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message)
            {
                System.Diagnostics.Trace.WriteLine($"{level} {_name}: {message}");
            }
        }
    }
}
