/*
 * Idle state that sets the installer to Idle on Start. Execute starts installer initialization
 * with both arguments null. The only forward move it accepts is to Initialized, which leads to
 * StateInitialized.
 */
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public class StateElectronIdle : StateBase
    {
        /// <summary>
        /// Uses the same "idle" name as StateIdle, so the service is told the same name by either
        /// one.
        /// </summary>
        public static readonly string kStateName = "idle";

        public StateElectronIdle(IInstallerStateMachineService service) : base(service)
        {
        }
        
        public override string Name
        {
            get { return kStateName; }
        }

        public override bool Start()
        {
            base.Start();
            
            // Runs after base.Start, so the name is reported to the service before the installer
            // state is set.
            _service.Installer.InstallerState = eInstallerState.Idle;
            return true;
        }
        
        public override bool Execute(object parameters)
        {
            _service.Installer.InitializeInstaller(null, null);
            return true;
        }

        public override bool AllowReset()
        {
            return false;
        }

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            if (newState == eInstallerState.Idle)
            {
                return this;
            }

            if (newState == eInstallerState.Initialized)
            {
                return new StateInitialized(_service);
            }

            // Any state other than Idle or Initialized is reported as an error, and the machine
            // stays in this state.
            HandleUnknownState(newState);
            return this;
        }
    }
}
