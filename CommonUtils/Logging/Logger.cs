/*
 * Writes timestamped log lines for one named source to LogHelper and, when asked, also to the
 * console. Every public method ends in Write, which builds a single line and appends it.
 * LogExceptionAsync also queues an exception counter through IxneviaAPI, unless analytics are
 * disabled or no counter name is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace IxneVia.Client.CommonUtils.Logging
{
    internal class Logger : ILogger
    {
        private readonly string m_Source;
        private readonly bool m_LogToConsole;
        /// <summary>
        /// When true, LogExceptionAsync still writes its line but queues no counter.
        /// </summary>
        private readonly bool m_DisableAnalytics;

        public Logger(string source, bool logToConsole, bool disableAnalytics)
        {
            m_Source = source;
            m_LogToConsole = logToConsole;
            m_DisableAnalytics = disableAnalytics;
        }

        public void LogInfo(string format, params object[] args)
        {
            Write("INFO", Format(format, args));
        }

        public void LogInfoEx(string message, Exception exception)
        {
            // String concatenation uses the exception's ToString, which includes its type, message
            // and stack trace; a null exception leaves just the trailing ": ".
            Write("INFO", message + ": " + exception);
        }

        public void LogVerbose(string format, params object[] args)
        {
            Write("VERBOSE", Format(format, args));
        }

        public void LogWarning(string message)
        {
            Write("WARNING", message);
        }

        public void LogError(string message)
        {
            Write("ERROR", message);
        }

        public void LogErrorEx(string message, Exception exception)
        {
            Write("ERROR", message + ": " + exception);
        }

        public void LogCritical(string message)
        {
            Write("CRITICAL", message);
        }

        public void HandleCatch(Exception exception, string message)
        {
            Write("ERROR", "Caught exception - " + message + ": " + exception);
        }

        public void LogExceptionAsync(Exception exception, string message, string counterName, string version, string extraInfo)
        {
            Write("ERROR", message + " [" + counterName + ", version " + version + "]: " + exception);

            if (m_DisableAnalytics || string.IsNullOrEmpty(counterName))
            {
                return;
            }

            // Null parts become empty strings, so no value in the dictionary is null. Only the
            // exception's type name is sent, not its message or stack trace.
            var extra = new Dictionary<string, string>
            {
                { "message", message ?? string.Empty },
                { "exception", exception?.GetType().FullName ?? string.Empty },
                { "info", extraInfo ?? string.Empty }
            };
            IxneVia.Client.API.IxneviaAPI.EnqueueExceptionCounter(version, counterName, extra);
        }

        private static string Format(string format, object[] args)
        {
            // With no args the text is returned untouched, so braces in a plain message such as
            // "{id}" are not parsed and cannot make string.Format throw.
            if (args == null || args.Length == 0)
            {
                return format;
            }

            return string.Format(LogHelper.LogCulture, format, args);
        }

        private void Write(string level, string message)
        {
            // The line is the timestamp to milliseconds, the managed thread id in brackets, the
            // level, the source, then " - " and the message; for example "… [7] ERROR Setup -
            // text".
            string line = string.Format("{0} [{1}] {2} {3} - {4}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", LogHelper.LogCulture),
                Thread.CurrentThread.ManagedThreadId,
                level,
                m_Source,
                message);

            LogHelper.Append(line);

            if (m_LogToConsole)
            {
                Console.WriteLine(line);
            }
        }
    }
}
