using System;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// The logger every class of this library writes to; the caller supplies it.
    /// </summary>
    public interface IAppDevToolsLog
    {
        /// <summary>
        /// Log a message
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="severity">The severity of the message</param>
        /// <param name="exception">The exception that goes with the message, if any</param>
        void LogMessage(string message, LogSeverity severity = LogSeverity.Diagnostic, Exception exception = null);
    }
}
