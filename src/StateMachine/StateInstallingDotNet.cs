/*
 * A state that is active while the .NET prerequisite installs, and the user may not exit during
 * it. Repeated progress reports keep this same state, and reaching post-installation moves on to
 * that state. An error report is logged, reported to the owner with the .NET prerequisite error
 * code, and returns to idle.
 */
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public class StateInstallingDotNet : StateBase
    {
        public static readonly string kStateName = "installing_dotnet";
        private static ILogger _logger = LogHelper.GetLogger(false);

        public StateInstallingDotNet(IInstallerStateMachineService service) : base(service)
        {
        }

        public override string Name
        {
            get { return kStateName; }
        }

        /// <summary>
        /// Exit is refused outright, with queryUser cleared, so no confirmation is offered.
        /// </summary>
        public override bool AllowExit(out bool queryUser)
        {
            queryUser = false;
            return false;
        }

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            switch (newState)
            {
                case eInstallerState.InstallingDotNetPrerequisites:
                    return this;

                case eInstallerState.PostInstallation:
                    return new StatePostInstallation(_service);

                case eInstallerState.ErrorState:
                    _logger.LogError("failed to install the .NET prerequisite");
                    _service.NotifyError(eInstallerErrorCode.DotNetPrerequisitesError);
                    return new StateIdle(_service);
            }

            // Any unexpected state goes to HandleUnknownState and falls back to idle. Unlike the
            // error case, it sends no error notification first.
            HandleUnknownState(newState);
            return new StateIdle(_service);
        }
    }
}
