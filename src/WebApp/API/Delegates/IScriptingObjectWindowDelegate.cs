namespace GarleTro.WebApp.API.Delegates
{
    // What the page's "window" host object asks of the installer window (ScriptingObjectWindow).
    public interface IScriptingObjectWindowDelegate
    {
        bool IsVisible();
        bool IsMinimized();
        void StartDragging();
        void Minimize();
        void Close();
        void Show();
        void Hide();
        void OpenWindow(string windowName);
        void OpenWindowWithParameters(string windowName, string argsString);
    }
}
