/*
 * State that covers fetching the setup link. Execute accepts a retry request only after a failure:
 * the parameters must be non-null, the installer must be in ErrorState, and the parameters must
 * say Retry. Initialization then runs again. On ErrorState, HandleStateChanged picks an error code
 * from the install-info exception and notifies the service. Idle or an unexpected state leads back
 * to StateIdle, and Initialized moves on to StateInitialized.
 */
using System;
using System.Collections.Generic;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public class StateInitializing : StateBase
    {
        public static readonly string kStateName = "initializing";
        private static ILogger _logger = LogHelper.GetLogger(false);

        public StateInitializing(IInstallerStateMachineService service) : base(service)
        {
        }

        public override string Name
        {
            get { return kStateName; }
        }

        public override bool Execute(object parameters)
        {
            // Without parameters there is nothing to retry, so false is returned and the installer
            // is left alone.
            if (parameters is null)
            {
                return false;
            }

            // Retry is accepted only while the installer is in ErrorState.
            if (_service.Installer.InstallerState != eInstallerState.ErrorState)
            {
                return false;
            }
            
            try
            {
                // When parameters is another type, "as" gives null and param.Retry throws. The
                // catch below logs this, and false is returned.
                ServerConnectionErrorParameters param = parameters as ServerConnectionErrorParameters;
                if (param.Retry)
                {
                    _service.Installer.InitializeInstaller(null, null);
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
            // Unlike the idle states, this state allows a reset.
            return true;
        }

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            if (newState == eInstallerState.ErrorState)
            {
                _logger.LogError("Failed to initialize - server connection error");

                Dictionary<string, string> extra;
                eInstallerErrorCode errorCode = HandleInstallInfoError(out extra);
                _service.NotifyError(errorCode, extra);
                
                // Returns null instead of a state object after reporting the error.
                return null;
            }
            
            if (newState == eInstallerState.FetchingSetupLink)
            {
                return null;
            }

            if (eInstallerState.Idle == newState)
            {
                return new StateIdle(_service);
            }

            // Anything other than Initialized at this point is reported and falls back to a new
            // StateIdle.
            if (newState != eInstallerState.Initialized)
            {
                HandleUnknownState(newState);
                return new StateIdle(_service);
            }
            
            return new StateInitialized(_service);
        }

        /// <summary>
        /// Picks the error code from the installer's install-info exception. Every link of the
        /// chain is null-conditional, so a missing service, installer, API, info or exception gives
        /// null and a connection error. Example: an exception whose Source is
        /// "System.Configuration" gives InstallInfoConfigurationError, with its Message stored
        /// under "Exception".
        /// </summary>
        private eInstallerErrorCode HandleInstallInfoError(out Dictionary<string, string> extra)
        {
            extra = new Dictionary<string, string>();

            try
            {
                Exception ex = _service?.Installer?.IxneviaAPI?.InstallInfo?.InstallInfoException;
                if (ex?.Source == "System.Configuration")
                {
                    extra.Add("Exception", ex?.Message);
                    return eInstallerErrorCode.InstallInfoConfigurationError;
                }

                return eInstallerErrorCode.InstallInfoConnectionError;
            }
            catch
            {
                // Any exception thrown while reading the chain is treated as a connection error.
                return eInstallerErrorCode.InstallInfoConnectionError;
            }
        }
    }
}
