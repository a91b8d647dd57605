/*
 * Idle state that sets the installer to Idle on Start. Execute starts installer initialization and
 * passes the caller's parameters through as the second argument. A move to FetchingSetupLink leads
 * to StateInitializing, and DownloadingSetup leads to StateDownloadingSetup. Any other state is
 * reported as unexpected, and this state stays current.
 */
using IxneVia.Client.CommonUtils.Logging;
using GarleTro;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public class StateIdle : StateBase
    {
        public static readonly string kStateName = "idle";
        private static ILogger _logger = LogHelper.GetLogger(false);

        public StateIdle(IInstallerStateMachineService service) : base(service)
        {
        }

        public override string Name
        {
            get { return kStateName; }
        }

        public override bool Start()
        {
            base.Start();
            
            _service.Installer.InstallerState = eInstallerState.Idle;
            return true;
        }
        
        public override bool Execute(object parameters)
        {
            // Passes parameters through unchanged, whereas StateElectronIdle passes null for both
            // arguments.
            _service.Installer.InitializeInstaller(null, parameters);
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

            // StateInitializing itself returns null on a second FetchingSetupLink, so this state
            // is entered only once per fetch.
            if (newState == eInstallerState.FetchingSetupLink)
            {
                return new StateInitializing(_service);
            }

            if (newState == eInstallerState.DownloadingSetup)
            {
                return new StateDownloadingSetup(_service);
            }

            // Unexpected states are reported, and this object is kept rather than replaced.
            HandleUnknownState(newState);
            return this;
        }
    }
}
