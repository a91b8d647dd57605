/*
 * Drives an install with no user interface by answering the installer's state events: each
 * reported state triggers the call that moves the install to its next step, and failed setup
 * results are logged and recorded. A watchdog, reset by state changes and downloaded bytes, ends
 * the process with a dedicated exit code if nothing moves for the timeout.
 * startSilentInstallProcess must be called once to subscribe, start the watchdog and begin
 * initialization.
 */
using IxneVia.Client.CommonUtils.Logging;
using System;
using GarleTro;
using GarleTro.Enums;
using GarleTro.Helpers;
using System.Threading;

////////////////////////////////////////////////////////////////////////////////
// Silent Mode Install Process Logic             ///////////////////////////////
////////////////////////////////////////////////////////////////////////////////

namespace GarleTro
{
    class SilentInstallManager
    {
        private IxneviaInstaller _ixneviaInstallerObj { get; }
        /// <summary>
        /// Set by InstallIxneviaSetupCallback to the error matching the latest failed result; a
        /// cancellation leaves it unchanged.
        /// </summary>
        private eInstallerErrorCode _lastKnownError;
        private static ILogger _logger = LogHelper.GetLogger();

        // Last-resort guard against silent hangs. Reset on every state != InstalledSuccessfully
        // signal from IxneviaInstaller (see OnInstallerStateChanged_SilentMode) and on every
        // download progress report.
        //
        // 30 min of pure-zero forward progress is treated as a hang.
        private const int kNoProgressTimeoutMS = 30 * 60 * 1000;
        /// <summary>
        /// Pause after reporting a hang and before exiting.
        /// </summary>
        private const int kExitGraceMS = 5 * 1000;
        private NoProgressWatchdog _watchdog;

        public SilentInstallManager(IxneviaInstaller ixneviaInstallerObj)
        {
            _ixneviaInstallerObj = ixneviaInstallerObj;
        }

        public void startSilentInstallProcess()
        {
            // Handlers and the watchdog are in place before initialization, so the first state
            // events and progress reports are seen.
            _ixneviaInstallerObj.InstallerStateChanged += OnInstallerStateChanged_SilentMode;
            _ixneviaInstallerObj.FileDownloadProgressChanged += OnFileDownloadProgressChanged_SilentMode;

            _watchdog = new NoProgressWatchdog(kNoProgressTimeoutMS, OnNoProgress);
            _watchdog.Start();

            IxneviaInstaller.LogInfo("Installing in Silent Mode");
            // Initialization starts only when the installer is not initialized yet, after the
            // target path is copied from the installer's own target directory.
            if (!_ixneviaInstallerObj.checkInstallerInitializationStatus())
            {
                _ixneviaInstallerObj.GlobalParamters.TargetPath = _ixneviaInstallerObj.m_IxneviaTargetDir;
                _ixneviaInstallerObj.InitializeInstaller(InstallIxneviaSetupCallback);
            }
        }

        private void OnInstallerStateChanged_SilentMode(object sender, InstallerStateChangedEventArgs e)
        {
            // Only a successful install stops the watchdog; any other state, failures included,
            // restarts its countdown.
            if (e.InstallerState == eInstallerState.InstalledSuccessfully)
            {
                _watchdog?.Stop();
            }
            else
            {
                _watchdog?.Reset();
            }

            // Initialized leads to the installation process, SetupReadyForInstall to the
            // installing step, and SetupInstalled to the post-installation step.
            if (e.InstallerState == eInstallerState.Initialized)
            {
                _ixneviaInstallerObj.StartInstallationProcess(InstallIxneviaSetupCallback);
            }

            if (e.InstallerState == eInstallerState.SetupReadyForInstall)
            {
                _ixneviaInstallerObj.StartInstallingState(skipClientRunningTest: true);
            }

            if (e.InstallerState == eInstallerState.SetupInstalled)
            {
                _ixneviaInstallerObj.StartPostInstallationState();
            }
        }

        private void OnFileDownloadProgressChanged_SilentMode(object sender, FileDownloadProgressEventArgs e)
        {
            // Only reports in the Downloading state that carry progress data feed the watchdog;
            // all others, including a null argument, are ignored.
            if (e == null ||
                e.DownloadState != eDownloadState.Downloading ||
                e.FileDownloadProgress == null)
            {
                return;
            }
            // The byte count goes to the watchdog, which uses it to judge whether the download is
            // moving.
            _watchdog?.ReportBytesReceived(e.FileDownloadProgress.BytesReceived);
        }

        private void OnNoProgress()
        {
            var errorCode = eInstallerErrorCode.SilentInstallNoProgressError;
            try
            {
                var lastState = _ixneviaInstallerObj.InstallerState.ToString();
                // With the 30-minute timeout the message reads "no progress for 30 minutes",
                // followed by the current state and the numeric exit code.
                var msg = "silent install made no progress for " +
                          (kNoProgressTimeoutMS / 1000 / 60).ToString() +
                          " minutes (state: " + lastState + ") - exiting with " +
                          ((int)errorCode).ToString();
                _logger.LogError(msg);

                // Analytics may be null, in which case no analytics event is sent.
                _ixneviaInstallerObj.Analytics?.ErrorMessage(errorCode, lastState);

                // Surface the context (current state) as the message.
                SentryReporter.Instance.Capture(new Exception(msg));

                Thread.Sleep(kExitGraceMS);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("silent install - failed to report no progress", ex);
            }
            // Exit happens even when reporting throws, using the no-progress error code as the
            // process exit code.
            Environment.Exit((int)errorCode);
        }

        private void InstallIxneviaSetupCallback(eIxneviaInstallationResult res)
        {
            // Timeouts map to SetupTimedoutError, other failures and fatal errors to
            // SetupFailureError, extract errors to SetupExtractError, and checksum mismatches to
            // GeneralInstallationError; only the first group is also sent to Sentry.
            switch (res)
            {
                case eIxneviaInstallationResult.InstallationTimedout:
                case eIxneviaInstallationResult.InstallationFailed:
                case eIxneviaInstallationResult.InstallationFatalError:
                    {
                        string errorString = string.Format("Ixnevia installation failed {0}", res);
                        _logger.LogError(errorString);

                        if (res == eIxneviaInstallationResult.InstallationTimedout)
                        {
                            _lastKnownError = eInstallerErrorCode.SetupTimedoutError;
                            SentryReporter.Instance.Capture(new Exception(errorString + _lastKnownError.ToString()));
                        }
                        else
                        {
                            _lastKnownError = eInstallerErrorCode.SetupFailureError;
                            SentryReporter.Instance.Capture(new Exception(errorString + _lastKnownError.ToString()));
                        }
                        break;
                    }

                // A running client only produces a log line; no error code is recorded.
                case eIxneviaInstallationResult.InstallationCancelledIxneviaIsRunning:
                    {
                        _logger.LogError("user didn't close Ixnevia process before installation - reset");
                        break;
                    }

                case eIxneviaInstallationResult.SetupExtractError:
                    _logger.LogError("Failed to extract downloaded setup");
                    _lastKnownError = eInstallerErrorCode.SetupExtractError;
                    break;

                case eIxneviaInstallationResult.SetupCheckSumError:
                    _logger.LogError("Download Setup does not match the server Setup checksum");
                    _lastKnownError = eInstallerErrorCode.GeneralInstallationError;
                    break;

                // Any other result is ignored.
                default:
                    {
                        return;
                    }
            }
        }
    }
}
