using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace IxneVia.Client.CommonUtils.Logging
{
    /// <summary>
    /// Owns the log file: InitLogger names it, every logger appends to it under one lock.
    /// Lines logged before InitLogger are kept and written once the file is known.
    /// </summary>
    public static class LogHelper
    {
        private const string kDefaultLogExtension = ".log";

        private static readonly object s_Lock = new object();
        private static readonly List<string> s_PendingLines = new List<string>();

        /// <summary>Full path of the log file (null until InitLogger).</summary>
        public static string LogFullPath { get; private set; }

        /// <summary>The log file's location (same file as <see cref="LogFullPath"/>).</summary>
        public static string LogFileLocation
        {
            get { return LogFullPath; }
        }

        /// <summary>
        /// Sets the log file to logFolder\logName + logExtension (".log" when null) and creates the folder.
        /// appendToExisting = false starts the file anew.
        /// </summary>
        public static void InitLogger(string logFolder, string logName, string logExtension, bool appendToExisting)
        {
            Directory.CreateDirectory(logFolder);
            string path = Path.Combine(logFolder, logName + (logExtension ?? kDefaultLogExtension));

            lock (s_Lock)
            {
                if (!appendToExisting && File.Exists(path))
                {
                    File.Delete(path);
                }

                LogFullPath = path;
                foreach (string line in s_PendingLines)
                {
                    AppendToFile(line);
                }
                s_PendingLines.Clear();
            }
        }

        /// <summary>
        /// A logger named after the calling source file. logToConsole echoes its entries to the console;
        /// disableAnalytics stops LogExceptionAsync from reporting to the Ixnevia API.
        /// </summary>
        public static ILogger GetLogger(bool logToConsole = false, bool disableAnalytics = false,
            [CallerFilePath] string callerFilePath = "")
        {
            string source = Path.GetFileNameWithoutExtension(callerFilePath.Replace('\\', '/'));
            return new Logger(source, logToConsole, disableAnalytics);
        }

        /// <summary>Culture used for log entries, as set by <see cref="ProcessQueueOptions.UseNatureCulture"/>.</summary>
        internal static CultureInfo LogCulture
        {
            get { return ProcessQueueOptions.UseNatureCulture ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture; }
        }

        internal static void Append(string line)
        {
            lock (s_Lock)
            {
                if (LogFullPath == null)
                {
                    s_PendingLines.Add(line);
                    return;
                }

                AppendToFile(line);
            }
        }

        private static void AppendToFile(string line)
        {
            using (var stream = new FileStream(LogFullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.WriteLine(line);
            }
        }
    }
}
