/*
 * Callbacks the installer web view uses to reach its host: get the main window, open named
 * windows, and report whether the web app loaded.
 */
using System.Windows.Forms;
using SharpRaven.Data;

namespace GarleTro
{
    public interface IInstallerWindowWebViewDelegate
    {
        InstallerWindowWebView GetMainWindow();
        void OpenWindow(string windowName);
        void OpenWindowWithParams(string windowName, string argsString);
        void OnFailedToLoadWebApp(string reason, string detail);
        void OnWebAppReady();
    }
}
