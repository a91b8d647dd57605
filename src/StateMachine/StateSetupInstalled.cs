/*
 * Runs after the setup is installed. It picks either post-installation or the .NET prerequisite
 * install. Start can delay that choice: the server's StateTimes, added together, give a wait
 * budget counted from when downloading_setup began. While budget remains, a one-shot timer calls
 * Execute later. Execute without parameters checks the .NET requirement itself; with
 * StateSetupInstalledParameters it follows the given choice. Exit is refused while in this state.
 */
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;
using System;
using System.Collections.Generic;
using System.Threading;

namespace GarleTro.StateMachine
{
    public class StateSetupInstalled : StateBase
    {
        private static ILogger _logger = LogHelper.GetLogger();
        /// <summary>
        /// One-shot timer that runs CheckStatus on a thread-pool thread. It is disposed inside its
        /// own callback.
        /// </summary>
        private Timer _timeout;

        public static readonly string kStateName = "setup_installed";
        public StateSetupInstalled(IInstallerStateMachineService service) : base(service)
        {
        }


        public override string Name => kStateName;

        public override bool Start()
        {

            base.Start();
            double timeOutMSToWait = GetTotalServerStatesTimeInMS();
            // No StateTimes, or times that add up to zero, means no wait: Execute runs at once.
            if (timeOutMSToWait == 0)
            {
                return Execute();
            }

            DateTime startTime = GetStateToWaitForStartTime();
            if (startTime == DateTime.MinValue)
            {
                _logger.LogInfo($"state start time doesn't exist");
                return Execute();
            }

            // Example: a budget of 60000 ms and a setup download that began 45 s ago gives a 15000
            // ms timer. If it began 70 s ago, Execute runs immediately.
            TimeSpan timeFromStartState = DateTime.Now - startTime;
            if (timeFromStartState.TotalMilliseconds > timeOutMSToWait)
            {
                return Execute();
            }

            double timeLeftToWait = timeOutMSToWait - timeFromStartState.TotalMilliseconds;
            // Casting to int drops the fractional milliseconds. A period of Timeout.Infinite makes
            // the timer fire once.
            _timeout = new Timer(CheckStatus, null, (int)timeLeftToWait, Timeout.Infinite);

            // Returns true while waiting. The real transition is made later by CheckStatus.
            return true;
        }

        public override bool Execute(object parameters = null)
        {
            // Both the immediate path and the timer path arrive here with null parameters.
            if (parameters == null)
            {
                CommandLine.Options installerLaunchCommands = _service.Options;

                bool requiresDotNetInstallation = RequiresInstallation();
                if (requiresDotNetInstallation == false)
                {
                    return _service.Installer.StartPostInstallationState();
                }

                _service.Installer.Analytics.DotNetMissing(installerLaunchCommands.Silent);
                // On this path a missing .NET prerequisite is reported as an error, not installed.
                // Only the parameter path starts the prerequisite install.
                _service.NotifyError(eInstallerErrorCode.DotNetPrerequisitesError);

                return true;
            }

            try
            {
                // If parameters is not StateSetupInstalledParameters, the as cast yields null. The
                // property access then throws, the catch logs it, and the method continues to
                // post-installation.
                bool isInstallDotNet = (parameters as StateSetupInstalledParameters).RunDotNetInstaller;

                if (isInstallDotNet)
                {
                    return _service.Installer.StartInstallingDotNetPrerequisiteState();
                }
                else
                {
                    // Declining the install still continues to post-installation below.
                    _service.Installer.Analytics.Net45UserDeclined();
                }

            }

            catch (Exception ex)
            {
                _logger.LogErrorEx("error", ex);
            }

            return _service.Installer.StartPostInstallationState();
        }

        public override bool AllowExit(out bool queryUser)
        {
            queryUser = false;
            // Exit is refused, and no user prompt is requested.
            return false;
        }

        public bool RequiresInstallation()
        {

            IIxneviaInstaller installer = _service.Installer;

            // No .NET install is needed when this is not the .NET setup, or when the installed
            // version meets the prerequisite. The TestDotNet option forces the requirement even
            // then.
            if (installer.IsdotNetSetup == false)  // The installation of net doesn't require dot net pre-installation.
            {                                    // we first check the boolean parameter from the setup, because it also checks if the net setup is selected or not.
                return false;
            }

            if (installer.IsDotNetVersionStandsForPrerequisite() && installer.Options.TestDotNet == false)
            {
                return false;
            }

            return true;
        }

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            if (newState == eInstallerState.PostInstallation)
            {
                return new StatePostInstallation(_service);
            }
            if (newState == eInstallerState.InstallingDotNetPrerequisites)
            {
                return new StateInstallingDotNet(_service);
            }

            // A repeated SetupInstalled keeps this instance and its pending timer. Any other
            // unexpected state goes to Idle.
            if (newState != eInstallerState.SetupInstalled)
            {
                HandleUnknownState(newState);
                return new StateIdle(_service);
            }

            return this;
        }

        private void CheckStatus(object dummy)
        {
            // The timer is disposed, but the field is not cleared, before moving on.
            _timeout?.Dispose();
            Execute();
        }

        private double GetTotalServerStatesTimeInMS()
        {
            Dictionary<string, double> stateTimes = _service.Installer.StateTimes;
            if (stateTimes == null)
            {
                return 0;
            }

            double totalTimeInMS = 0;

            foreach (var stateTime in stateTimes.Values)
            {
                totalTimeInMS += stateTime;
            }

            return totalTimeInMS;
        }

        private DateTime GetStateToWaitForStartTime()
        {
            // Without a recorded start for downloading_setup, MinValue is returned, and Start then
            // proceeds without waiting.
            if (!_service.StatesStartTime.TryGetValue(StateDownloadingSetup.kStateName, out var startTime))
            {
                return DateTime.MinValue;
            }

            return startTime;
        }
    }
}
