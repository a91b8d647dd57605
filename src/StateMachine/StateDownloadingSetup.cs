/*
 * Runs the state machine's setup-download phase, watching installer state changes and download
 * progress for the setup package. Execute acts only on a retry request made after the installer
 * has entered its error state: it records a cancelled finish and restarts the installation
 * process. HandleStateChanged reports a server connection error first, then defers to the base
 * class, then maps the remaining installer states to the next state object. Each move to a
 * different state unsubscribes this state's progress handler. That handler turns checksum and
 * extraction phases into named events and passes every other phase to the base class.
 */
using System;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public class StateDownloadingSetup : StateDownloadingBase
    {
        public static readonly string kStateName = "downloading_setup";
        private static ILogger _logger = LogHelper.GetLogger(false);
        private const string kEventPerformingSetupCheckSum = "GARLETRO_EVENT_PERFORMING_SETUP_CHECKSUM";
        private const string kEventPerformingSetupExtraction = "GARLETRO_EVENT_PERFORMING_SETUP_EXTRACTION";

        public StateDownloadingSetup(IInstallerStateMachineService service) : base(service)
        {
        }

        public override string Name
        {
            get { return kStateName; }
        }
        
        /// <summary>
        /// Returns false unless parameters is non-null and the installer is already in ErrorState.
        /// A parameters object of another type makes the `as` cast null, so reading Retry throws;
        /// the catch logs that and the method returns false.
        /// </summary>
        public override bool Execute(object parameters)
        {
            if (parameters is null)
            {
                return false;
            }

            IIxneviaInstaller installer = _service.Installer;
            if (installer.InstallerState != eInstallerState.ErrorState)
            {
                return false;
            }
            
            try
            {
                ServerConnectionErrorParameters param = parameters as ServerConnectionErrorParameters;
                // A retry records the cancelled-after-download exit reason and finish type before
                // restarting with null, and returns true only on this path.
                if (param.Retry)
                {
                    _service.ExitReason = ExitReason.CancelledAfterStartingDownload;
                    installer.FinishType = eInstallerFinishTypes.CancelAfterStartDownload;
                    installer.StartInstallationProcess(null);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("error", ex);
            }

            return false;
        }

        public override bool AllowReset()
        {
            return true;
        }

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            // This runs before the base handler, so a connection error (_lastKnownError is
            // inherited) is reported here and the null result, as for DownloadingSetup below, does
            // not move to another state.
            if (newState == eInstallerState.ErrorState && _lastKnownError == eInstallerErrorCode.ServerConnectionError)
            {
                _logger.LogError("failed to download setup - server connection error");
                _service.NotifyError(eInstallerErrorCode.ServerConnectionError);
                return null;
            }

            // The base class decides next; any non-null state it returns is used unchanged.
            StateBase baseState = base.HandleStateChanged(newState);
            if (baseState != null)
            {
                return baseState;
            }
            
            switch (newState)
            {
                case eInstallerState.DownloadingSetup:
                    return null;
                case eInstallerState.DownloadingGamesList:
                    // Unsubscribing before handing off stops this discarded state from receiving
                    // more progress events; the DownloadingSetup case keeps the subscription.
                    _service.Installer.FileDownloadProgressChanged -= OnFileDownloadProgressChanged;
                    return new StateDownloadingGamesList(_service);
                case eInstallerState.DownloadingBundledApps:
                    _service.Installer.FileDownloadProgressChanged -= OnFileDownloadProgressChanged;
                    return new StateDownloadingBundledApps(_service);
                default:
                    _service.Installer.FileDownloadProgressChanged -= OnFileDownloadProgressChanged;
                    // Any other state is passed to HandleUnknownState and then falls back to idle.
                    HandleUnknownState(newState);
                    return new StateIdle(_service);
            }
        }

        /// <summary>
        /// Checksum and extraction phases are sent as setup-specific events instead of the base
        /// class's handling.
        /// </summary>
        protected override void OnFileDownloadProgressChanged(object sender, FileDownloadProgressEventArgs e)
        {
            switch (e.DownloadState)
            {
                case eDownloadState.CheckSumTest:
                    _service.NotifyEvent(kEventPerformingSetupCheckSum);
                    break;
                case eDownloadState.Extracting:
                    _service.NotifyEvent(kEventPerformingSetupExtraction);
                    break;
                default:
                    base.OnFileDownloadProgressChanged(sender, e);
                    break;
            }
        }
    }
}
