/*
 * State from which the installation is started. Start runs optional test hooks chosen by
 * command-line options. Execute first copies the service's GlobalParameters into the installer's
 * own parameters, then starts the installation process. The installer's following download states
 * are mapped to their state objects. GlobalParameters must be set on the service before Execute,
 * or the state reports MissingGlobalParams.
 */
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;
using System;
using System.Threading;

namespace GarleTro.StateMachine
{
    public class StateInitialized : StateBase
    {
        private static ILogger _logger = LogHelper.GetLogger();

        public static readonly string kStateName = "initialized";
        public StateInitialized(IInstallerStateMachineService service) : base(service)
        {
        }

        public override string Name => kStateName;

        public override bool Start()
        {
            base.Start();

            IIxneviaInstaller installer = _service.Installer;

            // Sends a test exception to the crash reporter without throwing it, so the installer
            // keeps running.
            if (installer.Options.throwSentryException)
            {
                Exception ex = new Exception("SentryTest");
                SentryReporter.Instance.Capture(ex);
            }

            if (installer.Options.SimulateCrash)
            {
                SimulateUnhandeledCrashOnNonUIThread();
            }

            return true;
        }

        public override bool Execute(object parameters = null)
        {
            // Execute returns true even when parameters are missing. The failure is visible only
            // through the MissingGlobalParams notification.
            if (!SetGlobalParameters())
            {
                _service.NotifyError(eInstallerErrorCode.MissingGlobalParams);
                return true;
            }

            IIxneviaInstaller installer = _service.Installer;

            // Set before starting the process, so leaving from here on counts as a cancel after
            // the download started, until a later state changes these values.
            _service.ExitReason = ExitReason.CancelledAfterStartingDownload;
            installer.FinishType = eInstallerFinishTypes.CancelAfterStartDownload;

            installer.StartInstallationProcess(null);
            return true;
        }

        public override bool AllowReset()
        {
            return true;
        }

        public override StateBase HandleStateChanged(eInstallerState newState)
        {
            switch (newState)
            {
                case eInstallerState.DownloadingGamesList:
                    return new StateDownloadingGamesList(_service);

                case eInstallerState.DownloadingSetup:
                    return new StateDownloadingSetup(_service);

                case eInstallerState.DownloadingBundledApps:
                    return new StateDownloadingBundledApps(_service);
            }
            HandleUnknownState(newState);
            // An unknown state keeps this instance in place, unlike the download states, which
            // fall back to Idle.
            return this;
        }

        private bool SetGlobalParameters()
        {
            // Only a null check is made here. The field values are copied as given, including an
            // empty target directory.
            if (_service.GlobalParameters == null)
            {
                _logger.LogError($"can't start installation without global parameters");
                return false;
            }

            IIxneviaInstaller ixneviaInstaller = _service.Installer;
            GlobalParameters globalParameters = _service.GlobalParameters;

            ixneviaInstaller.GlobalParamters.TargetPath = globalParameters.TargetDirectory;
            ixneviaInstaller.GlobalParamters.LaunchOnWindowsStarts = globalParameters.StartIxneviaOnStartup;

            ixneviaInstaller.GlobalParamters.CreateIxneviaDesktopShortcut = globalParameters.CreateIxneviaDesktopIcon;
            ixneviaInstaller.GlobalParamters.CreateAppDesktopShortcut = globalParameters.CreateAppDesktopIcon;
            ixneviaInstaller.GlobalParamters.CreateAppStartMenuShortcut = globalParameters.CreateAppStartMenuShortcut;

            ixneviaInstaller.GlobalParamters.CleanPreviousSettings = globalParameters.CleanPreviouslyInstalledDataAndSettings;
            
            return true;
        }

        private void SimulateUnhandeledCrashOnNonUIThread()
        {
            // An exception that escapes a thread's start method is unhandled and, by default in
            // .NET, ends the process.
            Thread thread = new Thread(() =>
            {
                throw new Exception(" Test unhandled exception");
            });

            thread.Start();
        }
    }
}
