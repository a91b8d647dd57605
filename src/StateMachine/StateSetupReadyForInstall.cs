/*
 * State entered when the setup is ready: Start reports the name and then at once calls Execute.
 * Execute asks the installer to start installing and passes a callback that logs the failure and
 * sends GeneralInstallationError. The only transition it accepts is to Installing. That returns
 * the StateInstalling created in the constructor, and any other state falls back to StateIdle.
 */
using System.Diagnostics;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public class StateSetupReadyForInstall : StateBase
    {
        public static readonly string kStateName = "setup_ready_for_install";
        private static ILogger _logger = LogHelper.GetLogger(false);
        /// <summary>
        /// Created once in the constructor, so each Installing transition returns this same
        /// instance.
        /// </summary>
        private StateInstalling _stateInstalling;

        public StateSetupReadyForInstall(IInstallerStateMachineService service) : base(service)
        {
            _stateInstalling = new StateInstalling(service);
        }

        public override string Name
        {
            get { return kStateName; }
        }

        public override bool Start()
        {
            base.Start();
            
            // Runs after base.Start so the name is reported before installing begins.
            Execute(null);
            return true;
        }

        public override bool Execute(object parameters)
        {
            StartInstallingState();
            return true;
        }

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            if (newState != eInstallerState.Installing)
            {
                // Any state other than Installing is reported and leads to a new StateIdle.
                HandleUnknownState(newState);
                return new StateIdle(_service);
            }
            
            return _stateInstalling;
        }
        
        private bool StartInstallingState()
        {
            // The delegate is the error path, so it reports GeneralInstallationError to the
            // service.
            _service.Installer.StartInstallingState(
                true,
                delegate(Process ixneviaClientProcess)
                {
                    _logger.LogError("We got an error when calling StartInstallingState ?");
                    _service.NotifyError(eInstallerErrorCode.GeneralInstallationError);
                });

            return true;
        }
    }
}
