/*
 * Shared behaviour for the download states. Each instance subscribes to the installer's file
 * download progress event when it is built. It turns progress into change-only notifications, and
 * turns download failures into an error code, an exit reason and a request for the error state.
 * When the installer then reports ErrorState or SetupReadyForInstall, HandleStateChanged
 * unsubscribes and returns the next state. Any other state returns null, so the derived state
 * chooses what follows.
 */
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public abstract class StateDownloadingBase : StateBase
    {  
        /// <summary>
        /// Event name sent with every forwarded progress change.
        /// </summary>
        private const string kEventClientDownloadProgressChanged = "GARLETRO_EVENT_CLIENT_DOWNLOAD_PROGRESS_CHANGED";
        private static ILogger _logger = LogHelper.GetLogger();
        
        /// <summary>
        /// Set by the progress handler just before SetErrorState, so the following ErrorState
        /// transition can pass the specific failure on.
        /// </summary>
        protected eInstallerErrorCode _lastKnownError;

        /// <summary>
        /// Last percentage that was forwarded. It starts at 0, so an initial 0% report sends no
        /// event.
        /// </summary>
        private int _lastProgressVal;

        public StateDownloadingBase(IInstallerStateMachineService service) : base(service)
        {
            // The subscription is made per instance, so every path that leaves the state must
            // remove it. Otherwise a replaced state would keep reacting to download events.
            service.Installer.FileDownloadProgressChanged += OnFileDownloadProgressChanged;
        }
        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            if (newState == eInstallerState.ErrorState)
            {
                // Only a failure recorded by this state's own handler is re-notified. An
                // ErrorState that arrives with NoError recorded goes to Idle without a
                // notification from here.
                if (_lastKnownError != eInstallerErrorCode.NoError)
                {
                    _service.NotifyError(_lastKnownError);
                }
                _service.Installer.FileDownloadProgressChanged -= OnFileDownloadProgressChanged;
                return new StateIdle(_service);
            }
            if (newState == eInstallerState.SetupReadyForInstall)
            {
                _service.Installer.FileDownloadProgressChanged -= OnFileDownloadProgressChanged;
                return new StateSetupReadyForInstall(_service);
            }
            // Null means "not handled here". Derived states test for it before applying their own
            // transitions.
            return null;
        }

        protected virtual void OnFileDownloadProgressChanged(object sender, FileDownloadProgressEventArgs e)
        {
            switch (e.DownloadState)
            {
                case eDownloadState.Downloading:
                    UpdateDownloadProgress(e.FileDownloadProgress);

                    break;

                case eDownloadState.ErrorDownloading:
                    {
                        // Keeps the first error message only. The ContainsKey check stops Add from
                        // throwing on a duplicate key when a second download error arrives.
                        if (e.Message != null &&
                            !_service.Installer.FinishTypeInfo.ContainsKey("Message"))
                        {
                            _service.Installer.FinishTypeInfo.Add("Message", e.Message);
                        }

                        _service.ExitReason = ExitReason.DownloadFailed;
                        _service.Installer.FinishType = eInstallerFinishTypes.DownloadFailed;
                        _lastKnownError = eInstallerErrorCode.DownloadFailed;
                        _service.SetErrorState();
                        break;
                    }

                // A disk-space failure uses the same exit reason and finish type as a download
                // failure, but carries its own error code.
                case eDownloadState.ErrorDiskSpace:
                    _service.ExitReason = ExitReason.DownloadFailed;
                    _service.Installer.FinishType = eInstallerFinishTypes.DownloadFailed;
                    _lastKnownError = eInstallerErrorCode.SetupDownloadDiskSpaceError;
                    _service.SetErrorState();
                    break;

                // Extract and checksum failures set the error code and exit reason but leave
                // FinishType as it was.
                case eDownloadState.ErrorExtracting:
                    _lastKnownError = eInstallerErrorCode.SetupExtractError;
                    _logger.LogError("Failed to extract setup file.");
                    _service.ExitReason = ExitReason.SetupExtractError;
                    _service.SetErrorState();
                    break;

                case eDownloadState.ErrorCheckSum:
                    _lastKnownError = eInstallerErrorCode.ChecksumError;
                    _logger.LogError("Downloaded Setup does not match the server Setup checksum.");
                    _service.ExitReason = ExitReason.ChecksumError;
                    _service.SetErrorState();
                    break;
            }
        }

        protected virtual void UpdateDownloadProgress(DownloadProgress downloadProgress)
        {
            // Repeated percentages are dropped. For example, reports of 42, 42, 43 send two
            // events: one for 42 and one for 43.
            if (_lastProgressVal == downloadProgress.ProgressPercentage)
            {
                return;
            }
            _lastProgressVal = downloadProgress.ProgressPercentage;

            _service.NotifyEvent(kEventClientDownloadProgressChanged, downloadProgress.ProgressPercentage,
                               downloadProgress.MegaBytesReceived, downloadProgress.TotalMegaBytesToReceive,
                               downloadProgress.AverageDownloadRate);
        }
    }
}
