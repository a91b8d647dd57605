/*
 * Download state entered once installation has succeeded. Start sets the exit reason and the
 * installer finish type to success. Exit is allowed without asking the user. Any state change
 * detaches the download progress handler and moves to StateInstalledSuccessfully.
 */
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public class StateUpdateDefaultExtension: StateDownloadingBase
    {
        public static readonly string kStateName = "update_default_extensions";
        private static ILogger _logger = LogHelper.GetLogger(false);

        public StateUpdateDefaultExtension(IInstallerStateMachineService service) : base(service)
        {
        }

        public override string Name
        {
            get { return kStateName; }
        }

        public override bool AllowExit(out bool queryUser)
        {
            // queryUser is false, so exit happens without a confirmation prompt, since
            // installation is already marked successful.
            queryUser = false;
            return true;
        }
        
        public override bool Start()
        {
            base.Start();

            _service.ExitReason = ExitReason.InstalledSuccessfully;
            _service.Installer.FinishType = eInstallerFinishTypes.InstalledSuccesfully;
            return true;
        }

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            // Detaches the handler before moving on, so progress events stop reaching this state
            // once it is replaced.
            _service.Installer.FileDownloadProgressChanged -= OnFileDownloadProgressChanged;
            return new StateInstalledSuccessfully(_service);
        }
    }
}
