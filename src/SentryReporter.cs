/*
 * Sends exceptions to a Sentry server through a RavenClient tagged with the installer's assembly
 * version. It also hooks the WinForms and AppDomain unhandled-exception events so crashes are
 * reported too. One instance is built when Instance is first used, and Capture swallows its own
 * failures.
 */
using IxneVia.Client.CommonUtils.Logging;
using System;
using System.IO;
using System.Text;
using SharpRaven;
using SharpRaven.Data;
using System.Windows.Forms;
using System.Threading;

namespace GarleTro
{
    class SentryReporter
    {
        private const string kGarleTroDSN = "https://SENTRY_KEY_PLACEHOLDER@client-errors.example/SENTRY_PROJECT_ID";
        private static readonly SentryReporter _instance = new SentryReporter();

        private RavenClient _ravenClient;

        public static SentryReporter Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Any failure here is ignored; if the client was not built, _ravenClient stays null and
        /// Capture does nothing.
        /// </summary>
        private SentryReporter()
        {
            try
            {
                _ravenClient = new RavenClient(kGarleTroDSN);
                _ravenClient.Release = IxneviaInstaller.AssemblyVersion();

                RegisterGlobalExceptions();
            }
            catch
            {
            }
        }

        public void Init()
        {

        }

        /// <summary>
        /// Errors while sending are discarded, so reporting never throws into the caller.
        /// </summary>
        public void Capture(Exception ex)
        {
            try
            {

                _ravenClient?.Capture(new SentryEvent(ex));
            }
            catch
            {
            }
        }

        private void RegisterGlobalExceptions()
        {
            // CatchException routes UI-thread exceptions to ThreadException; WinForms throws if
            // this is set after a window exists, and the constructor's catch then skips both
            // subscriptions.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
        }

        void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Capture(e.Exception);
        }

        void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                // ExceptionObject may be a non-Exception object, in which case the cast yields
                // null.
                Capture(args.ExceptionObject as Exception);

            }
            catch
            {
            }
        }

        private string ReadLogFile()
        {
            try
            {
                using (FileStream fs = new FileStream(LogHelper.LogFileLocation, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader readStream = new StreamReader(fs, Encoding.UTF8))
                    {
                        return readStream.ReadToEnd();
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
