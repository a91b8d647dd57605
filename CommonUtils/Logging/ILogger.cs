using System;

namespace IxneVia.Client.CommonUtils.Logging
{
    /// <summary>
    /// A logger handed out by <see cref="LogHelper.GetLogger"/>; every entry is appended to the log file.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// The format and its args are written in string.Format's form, such as "{0} of {1}".
        /// </summary>
        void LogInfo(string format, params object[] args);
        void LogInfoEx(string message, Exception exception);
        void LogVerbose(string format, params object[] args);
        void LogWarning(string message);
        void LogError(string message);
        void LogErrorEx(string message, Exception exception);
        void LogCritical(string message);
        /// <summary>
        /// Takes the exception first and the message second, the reverse order of LogErrorEx.
        /// </summary>
        void HandleCatch(Exception exception, string message);

        /// <summary>
        /// Logs the exception and, unless the logger's analytics are disabled, reports it in the background
        /// to the Ixnevia API as the counter <paramref name="counterName"/>.
        /// </summary>
        void LogExceptionAsync(Exception exception, string message, string counterName, string version, string extraInfo);
    }
}
