using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;
using System;
using System.Threading;
using System.Windows.Forms;

namespace GarleTro.StateMachine
{
    // ow-electron silent install driver: sits OUTSIDE the state machine. It drives the
    // state machine to completion, applying the global parameters once the machine is
    // initialized. Any failure reveals the installer window so the user can see and retry.
    public class ElectronSilentInstallDriver
    {
        // Watchdog knobs - liveness is "a new state arrived", not completion.
        private const int kNoProgressTimeoutMS = 30 * 60 * 1000; // 30 minutes without a state change
        private const int kRevealDelayMS = 500;                  // let the install dialog appear before showing

        private readonly InstallerStateMachine _stateMachine;
        private readonly IIxneviaInstaller _installer;
        private readonly Control _uiThread;   // the installer window - used to marshal onto the UI thread
        private readonly Action _revealWindow;

        // Written from the state machine / watchdog threads, read there too - volatile so
        // the flag flips are visible across threads.
        private volatile bool _active;
        /// <summary>
        /// Set once and never cleared, so calling Start again, even after Stop, does nothing.
        /// </summary>
        private volatile bool _started;

        private readonly object _lock = new object();
        private System.Threading.Timer _watchdog;
        /// <summary>
        /// Names are compared case-insensitively, and the set is never cleared. A state the machine
        /// re-enters later, such as idle after an error, is not driven a second time.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _handledStates =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly ILogger _logger = LogHelper.GetLogger();

        public ElectronSilentInstallDriver(InstallerStateMachine stateMachine, IIxneviaInstaller installer,
                                           Control uiThread, Action revealWindow)
        {
            if (stateMachine == null)
            {
                throw new ArgumentNullException(nameof(stateMachine));
            }

            if (installer == null)
            {
                throw new ArgumentNullException(nameof(installer));
            }

            _stateMachine = stateMachine;
            _installer = installer;
            _uiThread = uiThread;
            _revealWindow = revealWindow;
            _active = true;

            // The watchdog is armed here, not in Start, so the 30-minute inactivity window already
            // runs before Start is called.
            ResetWatchdog();
        }

        public bool IsActive => _active;

        // ---- public API - called by the host ------------------------------------------

        // Kicks off the silent install. Idempotent. Also guards against a concurrent installer
        // instance corrupting the shared state machine singleton.
        public void Start()
        {
            if (_started)
            {
                return;
            }

            _started = true;

            // _started is already set, so this abort path runs at most once. Stop clears _active
            // and disarms the watchdog before the process exits.
            if (InstallerSingletonMutex.InstallerAlreadyRunning(silent: true))
            {
                _logger.LogError("another installer instance is already running - aborting the silent install");
                Stop();
                Environment.Exit(22007);
                return;
            }

            _logger.LogInfo("ow-electron silent install - starting");

            // URL params go out before the first state is handled, so they reach the installer
            // before any Execute call. A failure here is only logged and the install goes on.
            SendUrlParams();

            // Handle the state the machine currently sits in.
            OnStateChanged(_stateMachine.CurrentState);
        }

        // Called on every state change while the driver is active. Each state is handled
        // once; the states that need driving move the state machine forward.
        public void OnStateChanged(string stateName)
        {
            // Null or empty names return before the watchdog reset, so they never count as
            // progress.
            if (!_active || string.IsNullOrEmpty(stateName))
            {
                return;
            }

            // Every state change is an observable sign of forward progress - reset the watchdog
            // so it measures inactivity, not the deterministic length of the install itself.
            ResetWatchdog();

            // Handle each state exactly once.
            bool firstVisit;
            // Add under the lock so that, of two threads reporting the same state at once, exactly
            // one sees true.
            lock (_lock)
            {
                firstVisit = _handledStates.Add(stateName);
            }

            if (!firstVisit)
            {
                return;
            }

            // With a live window handle this is queued via BeginInvoke and runs later. HandleState
            // re-checks _active because Stop may run in between.
            RunOnUIThread(() => HandleState(stateName));
        }

        // Called when the executor reports a failure. If the driver is active it stops and
        // reveals the installer window.
        public void OnError(eInstallerErrorCode errorCode)
        {
            if (!_active)
            {
                return;
            }

            _logger.LogError("silent install failed with error " + (int)errorCode + " (" + errorCode + ") - showing the installer window");
            Stop();
            RevealWindowAfterDelay();
        }

        // ---- state handling ------------------------------------------------------------

        private void HandleState(string stateName)
        {
            if (!_active)
            {
                return;
            }

            try
            {
                if (string.Equals(stateName, StateIdle.kStateName, StringComparison.Ordinal))
                {
                    _logger.LogInfo("silent install - initializing");
                    // Idle only needs Execute. The resulting state comes back through
                    // OnStateChanged.
                    _stateMachine.Execute();
                }
                else if (string.Equals(stateName, StateInitialized.kStateName, StringComparison.Ordinal))
                {
                    // This must come before Execute, because StateInitialized.Execute reports
                    // MissingGlobalParams when GlobalParameters is null.
                    if (!ApplyGlobalParameters())
                    {
                        return; // an error state has been reported
                    }

                    _logger.LogInfo("silent install - starting the installation");
                    _stateMachine.Execute();
                }
                else if (string.Equals(stateName, StateInstalledSuccessfully.kStateName, StringComparison.Ordinal))
                {
                    _logger.LogInfo("silent install - finished successfully");
                    // Stop first, so states or errors raised while the installer closes are
                    // ignored.
                    Stop();
                    CloseInstaller();
                }
                // All other states are progress observation - the UI is hidden, nothing to drive.
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("silent install failed on state '" + stateName + "'", ex);
                // A handler exception goes to the state machine's error path instead of escaping
                // onto the UI thread.
                ReportError(eInstallerErrorCode.GeneralInstallationError);
            }
        }

        // Launches the client and closes the installer.
        private void CloseInstaller()
        {
            try
            {
                // Only exceptions thrown before this call returns reach the catch below.
                _installer.LaunchIxneviaAndCloseInstallerAsync(silent: true);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("silent install - failed to close the installer", ex);
                // If the launch fails, the message loop is ended so the hidden installer does not
                // keep running.
                Application.Exit();
            }
        }

        // Sets the global parameters the initialized state needs to start the installation.
        private bool ApplyGlobalParameters()
        {
            GarleTro.CommandLine.Options options = _installer.Options;

            string targetDirectory = _installer.DefaultInstallLocation;
            // A null or empty location stops here. Execute is not called, so the machine stays
            // initialized with the error reported.
            if (string.IsNullOrEmpty(targetDirectory))
            {
                _logger.LogError("silent install - no default install location");
                ReportError(eInstallerErrorCode.MissingGlobalParams);
                return false;
            }

            _logger.LogInfo("silent install - target directory '" + targetDirectory + "'");

            _stateMachine.GlobalParameters = new GlobalParameters
            {
                TargetDirectory = targetDirectory,

                CreateAppDesktopIcon = options.EnableAppShortcut || options.AppShortcutOptIn,

                // Both always OFF in the silent install.
                CreateIxneviaDesktopIcon = false,
                StartIxneviaOnStartup = false,

                CleanPreviouslyInstalledDataAndSettings = false, // never clean in a silent self-update
                Language = _installer.Language
            };
            return true;
        }

        // Sends the url params from the command line to the installer.
        private void SendUrlParams()
        {
            try
            {
                // A missing options object, missing tagged data or missing params all mean there
                // is nothing to send.
                var urlParams = _installer.Options?.TaggedData?.UrlParams;
                if (urlParams == null)
                {
                    return;
                }

                _installer.SendURLParams(urlParams);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("silent install - failed to send url params", ex);
            }
        }

        // Reports an error through the state machine. Never throws.
        private void ReportError(eInstallerErrorCode errorCode)
        {
            try
            {
                // Only when NotifyError itself throws does this method stop the driver and reveal
                // the window.
                _stateMachine.NotifyError(errorCode);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("silent install - failed to report the error", ex);
                Stop();
                RevealWindowAfterDelay();
            }
        }

        private void Stop()
        {
            // _active is cleared before the watchdog is disposed, so callbacks already in flight
            // see the driver stopped.
            _active = false;
            StopWatchdog();
        }

        // ---- window fallback -----------------------------------------------------------

        private void RevealWindowAfterDelay()
        {
            // Path: hop to the UI thread, wait 500 ms on the pool, then hop back to the UI thread
            // for the reveal.
            RunOnUIThread(() =>
            {
                try
                {
                    // waited on the pool: a forms timer never ticks on a thread without a message loop (the watchdog's)
                    System.Threading.Tasks.Task.Delay(kRevealDelayMS).ContinueWith(t => RunOnUIThread(RevealWindow));
                }
                catch (Exception ex)
                {
                    _logger.LogErrorEx("silent install - reveal delay failed", ex);
                    RevealWindow();
                }
            });
        }

        private void RevealWindow()
        {
            try
            {
                // A null reveal delegate means nothing is shown.
                _revealWindow?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("silent install - failed to reveal the installer window", ex);
            }
        }

        // ---- watchdog: inactivity (not total-time) based -------------------------------

        // (Re)arms the watchdog. Called on construction and on every state change, so it only fires
        // when no state change arrives for kNoProgressTimeoutMS - a genuine stall/hang - and
        // never while the install is still progressing through states, however long that takes.
        private void ResetWatchdog()
        {
            try
            {
                lock (_lock)
                {
                    if (_watchdog == null)
                    {
                        // One-shot timer. With the period set to Infinite it fires at most once
                        // per arming.
                        _watchdog = new System.Threading.Timer(OnWatchdog, null, kNoProgressTimeoutMS, Timeout.Infinite);
                    }
                    else
                    {
                        // Change restarts the full 30-minute countdown from now.
                        _watchdog.Change(kNoProgressTimeoutMS, Timeout.Infinite);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("silent install - failed to arm the watchdog", ex);
            }
        }

        /// <summary>
        /// Any exception is swallowed so that Stop never throws. After disposal, a later
        /// ResetWatchdog creates a fresh timer.
        /// </summary>
        private void StopWatchdog()
        {
            try
            {
                lock (_lock)
                {
                    if (_watchdog == null)
                    {
                        return;
                    }

                    _watchdog.Dispose();
                    _watchdog = null;
                }
            }
            catch
            {
            }
        }

        private void OnWatchdog(object state)
        {
            // A callback already queued when Stop ran returns here without reporting.
            if (!_active)
            {
                return;
            }

            // 1,800,000 ms / 60,000 = 30 minutes in the message.
            _logger.LogError("silent install watchdog fired - no progress for " + (kNoProgressTimeoutMS / 60000) + " minutes");
            ReportError(eInstallerErrorCode.GeneralInstallationError);
        }

        // ---- UI-thread marshaling ------------------------------------------------------

        private void RunOnUIThread(Action action)
        {
            if (action == null)
            {
                return;
            }

            try
            {
                // Without a created handle the action runs synchronously on the caller's thread,
                // which may be the state machine or the timer thread.
                if (_uiThread != null && _uiThread.IsHandleCreated)
                {
                    // BeginInvoke does not wait, so exceptions thrown inside the action are not
                    // caught here.
                    _uiThread.BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("silent install - failed to marshal to the ui thread", ex);
            }
        }
    }
}
