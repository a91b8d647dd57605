/*
 * Holds the five scripting-bridge delegate interfaces in one object; each property stays null
 * until someone assigns it.
 */
using GarleTro.Helpers;
using System.Windows.Forms;

namespace GarleTro.WebApp.API.Delegates
{
    public class ScriptingObjectDelegates
    {
        public IScriptingObjectWindowDelegate WindowDelegate { get; set; }
        public IScriptingObjectInformationDelegate InformationDelegate { get; set; }
        public IScriptingObjectUtilsDelegate UtilsDelegate { get; set; }
        public IScriptingObjectControlDelegate ControlDelegate { get; set; }
        public IScriptingObjectAnalyticsDelegate AnalyticsDelegate { get; set; }
    }
}
