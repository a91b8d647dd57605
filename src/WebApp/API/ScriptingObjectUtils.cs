/*
 * Exposes a few host utilities to a COM script host, and each one forwards directly to the
 * delegate passed to the constructor.
 */
using System.Runtime.InteropServices;
using GarleTro.WebApp.API.Delegates;

namespace GarleTro.WebApp.API
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class ScriptingObjectUtils
	{
		/// <summary>
		/// The delegate is asked on each read, with no caching, so the answer reflects the current
		/// moment.
		/// </summary>
		public bool			InstallerAlreadyRunning	{get { return _delegate.InstallerAlreadyRunning(); } }

		public ScriptingObjectUtils(IScriptingObjectUtilsDelegate i_Delegate)
		{
			_delegate = i_Delegate;
		}

		public string		OpenSelectFolderPicker(string description)	{ return _delegate.OpenSelectFolderPicker(description); }

		public bool			OpenDefaultBrowser(string url)				{ return _delegate.OpenDefaultBrowser(url); }
		
		public string		GetFileContent(string path)					{ return _delegate.GetFileContent(path); }

		IScriptingObjectUtilsDelegate 		_delegate;
	}

}
