/*
 * Builds the root object that page script reaches through COM, with one child object for each
 * delegate group: window, information, utils, control and analytics. The constructor creates a
 * child only when its delegate is non-null. Otherwise that property stays null, and script sees it
 * as null. The analytics child is the only one that also receives the installer instance.
 */
using System.Runtime.InteropServices;
using GarleTro.WebApp.API.Delegates;

namespace GarleTro.WebApp.API
{
	/// <summary>
	/// ComVisible with AutoDual exposes the public properties and methods to late-bound callers
	/// such as page script.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class ScriptingObjectMain
	{
		/// <summary>
		/// Set only in the constructor, so each child is fixed for the object's lifetime.
		/// </summary>
		public ScriptingObjectWindow window { get; private set; }
		public ScriptingObjectInformation information { get; private set; }
		public ScriptingObjectUtils utils { get; private set; }
		public ScriptingObjectControl control { get; private set; }
		public ScriptingObjectAnalytics analytics { get; private set; }

		public ScriptingObjectMain(ScriptingObjectDelegates delegates, IIxneviaInstaller ixneviaInstaller)
		{
			if (delegates.WindowDelegate != null)
			{
				window = new ScriptingObjectWindow(delegates.WindowDelegate);
			}

			if (delegates.InformationDelegate != null)
			{
				information = new ScriptingObjectInformation(delegates.InformationDelegate);
			}

			if (delegates.UtilsDelegate != null)
			{
				utils = new ScriptingObjectUtils(delegates.UtilsDelegate);
			}

			if (delegates.ControlDelegate != null)
			{
				control = new ScriptingObjectControl(delegates.ControlDelegate);
			}

			if (delegates.AnalyticsDelegate != null)
			{
				analytics = new ScriptingObjectAnalytics(delegates.AnalyticsDelegate, ixneviaInstaller);
			}
		}
	}
}
