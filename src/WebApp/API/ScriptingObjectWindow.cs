/*
 * A COM-visible wrapper that exposes window operations to page script. Each property and method
 * calls straight through to IScriptingObjectWindowDelegate.
 */
using System.Runtime.InteropServices;
using GarleTro.WebApp.API.Delegates;

namespace GarleTro.WebApp.API
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class ScriptingObjectWindow
	{
		public ScriptingObjectWindow(IScriptingObjectWindowDelegate i_Delegate)
		{
			_delegate = i_Delegate;
		}

		/// <summary>
		/// Nothing is cached: each read of Visible or Minimized asks the delegate again.
		/// </summary>
		public bool			Visible			{ get { return _delegate.IsVisible(); } }
		public bool			Minimized		{ get { return _delegate.IsMinimized(); }}

		public void			StartDragging()	{ _delegate.StartDragging();}

		public void			Minimize()		{ _delegate.Minimize();}

		public void			Close()			{ _delegate.Close();}

		public void			Show()			{ _delegate.Show();}

		public void			Hide()			{ _delegate.Hide();}

		public void			OpenWindow(string windowName) { _delegate.OpenWindow(windowName);}
		/// <summary>
		/// argsString is passed to the delegate as it is, with no parsing done here.
		/// </summary>
		public void			OpenWindowWithParameters(string windowName, string argsString) { _delegate.OpenWindowWithParameters(windowName, argsString); }

		IScriptingObjectWindowDelegate 		_delegate;
	}

}
