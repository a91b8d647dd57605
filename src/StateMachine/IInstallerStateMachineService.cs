using System;
using System.Collections.Generic;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    // What the states reach through their _service: the installer, the page's parameters and
    // the notifications to the page.
    public interface IInstallerStateMachineService
    {
        IIxneviaInstaller Installer { get; }
        CommandLine.Options Options { get; }
        GlobalParameters GlobalParameters { get; }
        ExitReason ExitReason { get; set; }
        /// <summary>
        /// Keyed by state name; entering a state again overwrites its earlier start time.
        /// </summary>
        Dictionary<string, DateTime> StatesStartTime { get; }

        void NotifyCurrentState(string name);
        void NotifyError(eInstallerErrorCode errorCode, Dictionary<string, string> extra = null);
        void NotifyEvent(string eventName, params object[] args);
        /// <summary>
        /// Only sets the installer's state; the move itself happens in the installer's change
        /// event.
        /// </summary>
        void SetErrorState();
    }
}
