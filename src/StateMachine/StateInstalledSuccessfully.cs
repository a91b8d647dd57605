/*
 * A final state reached after a successful install. Start records the successful outcome both as
 * the shared service's exit reason and as the installer's finish type. Exit is then allowed
 * without a prompt, and every later state report keeps this state.
 */
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public class StateInstalledSuccessfully : StateBase
    {
        public static readonly string kStateName = "installed_successfully";
        private static ILogger _logger = LogHelper.GetLogger(false);

        public StateInstalledSuccessfully(IInstallerStateMachineService service) : base(service)
        {
        }

        public override string Name
        {
            get { return kStateName; }
        }

        public override bool Start()
        {
            // The base start runs first, and then the outcome fields are set.
            base.Start();

            _service.ExitReason = ExitReason.InstalledSuccessfully;
            _service.Installer.FinishType = eInstallerFinishTypes.InstalledSuccesfully;
            return true;
        }

        public override bool AllowExit(out bool queryUser)
        {
            queryUser = false;
            return true;
        }

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            // Any other reported state is only handed to HandleUnknownState. The machine still
            // stays in this state and does not fall back.
            if (newState != eInstallerState.InstalledSuccessfully)
            {
                HandleUnknownState(newState);
            }

            return this;
        }
    }
}
