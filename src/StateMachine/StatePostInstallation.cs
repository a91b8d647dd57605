/*
 * Models the post-installation step of an installer state machine: exit is refused without asking
 * the user, and each state change yields a new state object built on the same service.
 */
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public class StatePostInstallation : StateBase
    {
        private static ILogger _logger = LogHelper.GetLogger();

        public static readonly string kStateName = "post_installation";
        public StatePostInstallation(IInstallerStateMachineService service) : base(service)
        {
        }

        public override string Name => kStateName;

        /// <summary>
        /// Always returns false with queryUser set to false, so exit is blocked without prompting
        /// the user.
        /// </summary>
        public override bool AllowExit(out bool queryUser)
        {
            queryUser = false;
            return false;
        }

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            if (newState == eInstallerState.ErrorState)
            {
                return new StateIdle(_service);
            }

            if (newState == eInstallerState.UpdateDefaultExtensions)
            {
                return new StateUpdateDefaultExtension(_service);
            }

            // Any value other than the two checked above, unrelated ones included, leads to the
            // success state.
            return new StateInstalledSuccessfully(_service);
        }
    }
}
