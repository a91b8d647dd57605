/*
 * Ties one installer to one page delegate through a single current StateBase, which Execute,
 * Reset, AllowExit and HandlePropertyChanged all forward to. States call back through the service
 * members implemented here: notifications go straight to the delegate, and a failure is routed
 * through the installer's own state. _currentState is assigned only in MoveTo, which also records
 * a start time for each state name before starting it.
 */
using System;
using System.Collections.Generic;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    // Follows the installer's states: on each InstallerStateChanged the current state decides the
    // next one, which is then started. The page drives it through Execute/Reset and is told of
    // every state, error and event through the delegate.
    public class InstallerStateMachine : IInstallerStateMachineService
    {
        private static ILogger _logger = LogHelper.GetLogger(false);

        private readonly IInstallerStateMachineDelegate _delegate;
        /// <summary>
        /// Set by the constructor before any caller can reach it, so the forwarding members never
        /// see null.
        /// </summary>
        private StateBase _currentState;

        public IIxneviaInstaller Installer { get; private set; }
        public GlobalParameters GlobalParameters { get; set; }
        public ExitReason ExitReason { get; set; }
        /// <summary>
        /// Keyed by state name, so a state entered twice keeps only its latest start time.
        /// </summary>
        public Dictionary<string, DateTime> StatesStartTime { get; private set; }

        public CommandLine.Options Options
        {
            get { return Installer.Options; }
        }

        public string CurrentState
        {
            get { return _currentState.Name; }
        }

        public string SelectedLanguage
        {
            get { return Installer.Language; }
            set { Installer.Language = value; }
        }

        public InstallerStateMachine(IInstallerStateMachineDelegate stateMachineDelegate, IIxneviaInstaller installer)
        {
            _delegate = stateMachineDelegate;
            Installer = installer;
            StatesStartTime = new Dictionary<string, DateTime>();

            Installer.InstallerStateChanged += OnInstallerStateChanged;
            MoveTo(CreateIdleState());
        }

        public bool Execute(object parameters = null)
        {
            return _currentState.Execute(parameters);
        }

        public bool Reset()
        {
            // The current state may refuse a reset; then nothing changes and the caller gets
            // false.
            if (!_currentState.AllowReset())
            {
                _logger.LogWarning("reset is not allowed in state: " + _currentState.Name);
                return false;
            }

            // A fresh idle state replaces the current one even when the machine is already idle.
            MoveTo(CreateIdleState());
            return true;
        }

        public bool AllowExit(out bool queryUser)
        {
            return _currentState.AllowExit(out queryUser);
        }

        public void ExitReporting()
        {
            Installer.ExitReporting(ExitReason);
        }

        public void HandlePropertyChanged()
        {
            _currentState.HandlePropertyChanged();
        }

        public void NotifyCurrentState(string name)
        {
            _delegate.OnCurrentStateChanged(name);
        }

        public void NotifyError(eInstallerErrorCode errorCode, Dictionary<string, string> extra = null)
        {
            _delegate.OnError(errorCode, extra);
        }

        public void NotifyEvent(string eventName, params object[] args)
        {
            _delegate.OnEvent(eventName, args);
        }

        // A state reports a failure: the installer goes to its error state, on which the
        // current state notifies the page and moves on.
        public void SetErrorState()
        {
            Installer.InstallerState = eInstallerState.ErrorState;
        }

        private StateBase CreateIdleState()
        {
            // For example, with IsZenleNex set this yields StateElectronIdle, otherwise StateIdle.
            if (Installer.Options.IsZenleNex)
            {
                return new StateElectronIdle(this);
            }

            return new StateIdle(this);
        }

        private void OnInstallerStateChanged(object sender, InstallerStateChangedEventArgs e)
        {
            StateBase nextState = _currentState.HandleStateChanged(e.InstallerState);
            // A null or identical answer means stay put: no log line, no new start time, and Start
            // is not called again.
            if (nextState == null || nextState == _currentState)
            {
                return;
            }

            // The states go back to idle after a failure; an ow-electron install's idle is its own.
            if (nextState is StateIdle)
            {
                // The "is" test also matches subclasses of StateIdle, and the instance the state
                // returned is discarded.
                nextState = CreateIdleState();
            }

            _logger.LogInfo("installer state " + e.InstallerState + ": " + _currentState.Name + " -> " + nextState.Name);
            MoveTo(nextState);
        }

        private void MoveTo(StateBase state)
        {
            _currentState = state;
            // Recorded before Start, so the state can already read its own start time while
            // starting.
            StatesStartTime[state.Name] = DateTime.Now;
            // _currentState is assigned first, so an installer state change raised during Start is
            // handled by this new state.
            state.Start();
        }
    }
}
