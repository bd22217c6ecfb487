using System;
using System.Diagnostics;

namespace torneTec.SessionManagerGUI.Logging
{
    /// <summary>
    /// Writes the library's errors to the trace listeners that a caller registers.
    /// </summary>
    public static class TraceLogger
    {
        /// <summary>
        /// Logs an error.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void LogError(string message)
        {
            Trace.TraceError(message);
        }


        /// <summary>
        /// Logs an exception as an error, its text after the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="ex">The exception.</param>
        public static void LogExceptionAsError(string message, Exception ex)
        {
            Trace.TraceError("{0} {1}", message, ex);
        }
    }
}
