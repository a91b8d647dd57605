using System.Collections.Generic;
using GarleTro.Enums;

namespace GarleTro.StateMachine
{
    // What the state machine tells its owner (the page's control handler).
    public interface IInstallerStateMachineDelegate
    {
        void OnCurrentStateChanged(string name);
        void OnError(eInstallerErrorCode errorCode, Dictionary<string, string> extra = null);
        void OnEvent(string eventName, object[] args);
    }
}
