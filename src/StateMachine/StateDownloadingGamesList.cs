/*
 * Download state for the games list. It uses the base class for progress and errors, and a failed
 * finish only reports to analytics. Besides the base transitions, DownloadingBundledApps moves on
 * to the bundled-apps state. Any other state goes to Idle.
 */
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public class StateDownloadingGamesList : StateDownloadingBase
    {
        private static ILogger _logger = LogHelper.GetLogger();

        public static readonly string kStateName = "downloading_gameslist";
        public StateDownloadingGamesList(IInstallerStateMachineService service) : base(service)
        {
        }

        public override string Name => kStateName;

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            var nextState = base.HandleStateChanged(newState);

            if (nextState !=null)
            {
                return nextState;
            }

            // Unsubscribed once, ahead of both remaining branches, because each of them leaves
            // this state.
            _service.Installer.FileDownloadProgressChanged -= OnFileDownloadProgressChanged;
            if (newState == eInstallerState.DownloadingBundledApps)
            {
                return new StateDownloadingBundledApps(_service);
            }

            HandleUnknownState(newState);
            return new StateIdle(_service);
        }

        protected override void OnFileDownloadProgressChanged(object sender, FileDownloadProgressEventArgs e)
        {
            // A failed games-list download is not treated as an installer error: no error code is
            // set, and the base handler is skipped.
            if (e.DownloadState == eDownloadState.FinishedUnsuccessfully)
            {
                _service.Installer.Analytics.GameListDownloadFailed();

                return;
            }
           
            base.OnFileDownloadProgressChanged(sender, e);
        }
    }
}
