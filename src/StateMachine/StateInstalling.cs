/*
 * Tracks the installer while it runs the downloaded setup, and turns the installation result into
 * an error code, an exit reason and a finish type. The constructor registers a callback with the
 * installer. For each failure case it handles, the callback logs, stores the matching code in
 * _lastKnownError and calls SetErrorState. HandleStateChanged later reads _lastKnownError: a
 * non-error state leads to StateSetupInstalled, while the error state notifies the service when a
 * code other than Success was stored and then goes idle. Exit is refused throughout this state.
 */
using System;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public class StateInstalling : StateBase
    {

        public static readonly string kStateName = "installing";
        private static ILogger _logger = LogHelper.GetLogger(false);
        /// <summary>
        /// Keeps the enum's default value until the callback assigns it; it is read only in
        /// HandleStateChanged.
        /// </summary>
        private eInstallerErrorCode _lastKnownError;

        public StateInstalling(IInstallerStateMachineService service) : base(service)
        {
            // Registering here attaches the result callback as soon as the state object is built,
            // so a result reported from then on reaches this instance.
            service.Installer.SetInstallationResultCallback(InstallIxneviaSetupCallback);

        }

        public override string Name
        {
            get { return kStateName; }
        }

        /// <summary>
        /// Exit is refused outright, and queryUser = false means the user is not asked.
        /// </summary>
        public override bool AllowExit(out bool queryUser)
        {
            queryUser = false;
            return false;
        }

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            // Any state other than ErrorState is taken as a finished installation.
            if (newState != eInstallerState.ErrorState)
            {
                return new StateSetupInstalled(_service);
            }
            
            // A result that stores no code, such as InstallationCancelledIxneviaIsRunning, leaves
            // any earlier value in place; if that value is Success the notification is skipped,
            // but the move to idle still happens.
            if (_lastKnownError != eInstallerErrorCode.Success)
            {
                _service.NotifyError(_lastKnownError);
            }
                        
            return new StateIdle(_service);
        }

        private void InstallIxneviaSetupCallback(eIxneviaInstallationResult res)
        {
            // Result values without a case here fall through the switch, so nothing is logged,
            // stored or set.
            switch (res)
            {
                // A timeout maps to SetupTimedoutError and the other two map to SetupFailureError.
                // The code name is appended with no separator, giving e.g. "Ixnevia installation
                // failed InstallationTimedoutSetupTimedoutError".
                case eIxneviaInstallationResult.InstallationTimedout:
                case eIxneviaInstallationResult.InstallationFailed:
                case eIxneviaInstallationResult.InstallationFatalError:
                {
                    string err = $"Ixnevia installation failed {res}";
                    _logger.LogError(err);
                    
                    if (res == eIxneviaInstallationResult.InstallationTimedout)
                    {
                        _lastKnownError = eInstallerErrorCode.SetupTimedoutError;
                        SentryReporter.Instance.Capture(new Exception(err + _lastKnownError.ToString()));
                    }
                    else
                    {
                        _lastKnownError = eInstallerErrorCode.SetupFailureError;
                        SentryReporter.Instance.Capture(new Exception(err + _lastKnownError.ToString()));
                    }
                    
                    _service.ExitReason = ExitReason.InstallationFailed;
                    _service.Installer.FinishType = eInstallerFinishTypes.InstallFailed;
                    _service.SetErrorState();
                    break;
                }
                // Only logs and enters the error state; it sets no error code, exit reason or
                // finish type.
                case eIxneviaInstallationResult.InstallationCancelledIxneviaIsRunning:
                {
                    _logger.LogError("user didn't close Ixnevia process before installation - reset");
                    _service.SetErrorState();
                    break;   
                }
                case eIxneviaInstallationResult.SetupMissing:
                case eIxneviaInstallationResult.SetupConfigurationFailed:
                case eIxneviaInstallationResult.SetupLaunchFailed:
                case eIxneviaInstallationResult.SetupElevationDeclined:
                case eIxneviaInstallationResult.SetupExitedWithError:
                {
                    // InstallErrorCode maps each of these five results to its own code. A declined
                    // elevation is still logged and treated as a failure, but it is not sent to
                    // SentryReporter.
                    _lastKnownError = InstallErrorCode(res);
                    string err = $"Ixnevia installation failed {res} {_lastKnownError}";
                    _logger.LogError(err);

                    if (res != eIxneviaInstallationResult.SetupElevationDeclined) 
                    {
                        SentryReporter.Instance.Capture(new Exception(err));
                    }

                    _service.ExitReason = ExitReason.InstallationFailed;
                    _service.Installer.FinishType = eInstallerFinishTypes.InstallFailed;
                    _service.SetErrorState();
                    break;
                }
                // An extraction failure gets its own exit reason and finish type, unlike the
                // shared InstallationFailed ones above.
                case eIxneviaInstallationResult.SetupExtractError:
                {
                    _logger.LogError("Failed to install downloaded setup");
                    _lastKnownError = eInstallerErrorCode.SetupExtractError;
                    SentryReporter.Instance.Capture(new Exception("Ixnevia installation failed " + _lastKnownError.ToString()));
                    _service.ExitReason = ExitReason.SetupExtractError;
                    _service.Installer.FinishType = eInstallerFinishTypes.SetupExtractError;
                    _service.SetErrorState();
                    break;
                }
                // A checksum mismatch stores the general installation error, sets
                // checksum-specific exit and finish values, and is not sent to SentryReporter.
                case eIxneviaInstallationResult.SetupCheckSumError:
                {
                    _logger.LogError("Download Setup does not match the server Setup checksum");
                    _lastKnownError = eInstallerErrorCode.GeneralInstallationError;
                    _service.ExitReason = ExitReason.ChecksumError;
                    _service.Installer.FinishType = eInstallerFinishTypes.ChecksumError;
                    _service.SetErrorState();
                    break;
                }
            }
        }
        
        /// <summary>
        /// The callback calls this only for the five results listed, so its SetupExtractError
        /// default is not reached from there.
        /// </summary>
        private static eInstallerErrorCode InstallErrorCode(eIxneviaInstallationResult res)
        {
            switch (res)
            {
                case eIxneviaInstallationResult.SetupMissing:
                    return eInstallerErrorCode.SetupMissingError;
                case eIxneviaInstallationResult.SetupConfigurationFailed:
                    return eInstallerErrorCode.SetupConfigurationError;
                case eIxneviaInstallationResult.SetupLaunchFailed:
                    return eInstallerErrorCode.SetupLaunchError;
                case eIxneviaInstallationResult.SetupElevationDeclined:
                    return eInstallerErrorCode.SetupElevationDeclinedError;
                case eIxneviaInstallationResult.SetupExitedWithError:
                    return eInstallerErrorCode.SetupExitCodeError;
                default:
                    return eInstallerErrorCode.SetupExtractError;
            }
        }
    }
}
