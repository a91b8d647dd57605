/*
 * Starts an external process through Process.Start and logs the command line first; an exception
 * from the start or the wait is logged and becomes a null result instead of reaching the caller.
 */
using System;
using System.Diagnostics;
using IxneVia.Client.CommonUtils.Logging;

namespace IxneVia.Client.CommonUtils.Helper
{
    public static class ProcessHelper
    {
        private static readonly ILogger s_Logger = LogHelper.GetLogger();

        /// <summary>
        /// Starts the process (waiting for it to exit when waitForExit); null when it could not be started.
        /// </summary>
        public static Process Start(ProcessStartInfo startInfo, bool waitForExit)
        {
            try
            {
                s_Logger.LogInfo("Starting process: " + startInfo.FileName + " " + startInfo.Arguments);
                Process process = Process.Start(startInfo);
                // Process.Start returns null when no new process was started; the wait is then
                // skipped and that null goes back to the caller, as on failure.
                if (process != null && waitForExit)
                {
                    process.WaitForExit();
                }

                return process;
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("Failed to start process " + startInfo.FileName, ex);
                return null;
            }
        }
    }
}
