/*
 * Abstract base for the installer's state objects. Each state has a name, records when it started
 * and reports that name to the service on Start. HandleStateChanged maps a new installer state to
 * the state object to use next. By default Execute does nothing and returns false, reset is
 * refused, and exit is allowed but the user is asked first. Transitions that a state does not
 * handle go to HandleUnknownState.
 */
using System;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    public abstract class StateBase
    {
        protected IInstallerStateMachineService _service;
        private static ILogger _logger = LogHelper.GetLogger(false);

        public abstract string Name { get; }

        public DateTime StartTimestamp { get; protected set; }
        /// <summary>
        /// Returns the state that should become current; a subclass can return this to stay where
        /// it is.
        /// </summary>
        public abstract StateBase HandleStateChanged(eInstallerState newState);

        public StateBase(IInstallerStateMachineService service)
        {
            _service = service;
        }

        public virtual bool Start()
        {
            StartTimestamp = DateTime.Now;
            _logger.LogInfo("Started state: " + Name);
            
            _service.NotifyCurrentState(Name);
            return true;
        }

        public virtual bool Execute(object parameters = null)
        {
            return false;
        }

        public virtual bool AllowReset()
        {
            return false;
        }

        /// <summary>
        /// By default exit is allowed, and queryUser set to true asks for confirmation first.
        /// </summary>
        public virtual bool AllowExit(out bool queryUser)
        {
            queryUser = true;
            return true;
        }

        public virtual void HandlePropertyChanged()
        {
        }

        /// <summary>
        /// Logs the state, sends UnexpectedState to the service and reports an exception to Sentry.
        /// It does not pick the next state, so each caller still returns one itself.
        /// </summary>
        protected virtual void HandleUnknownState(eInstallerState newState)
        {
            string err = string.Format("received an unexpected state: {0}", newState);
            _logger.LogError(err);
            _service.NotifyError(eInstallerErrorCode.UnexpectedState);
            SentryReporter.Instance.Capture(new Exception(err));
        }
    }
}
