namespace GarleTro.WebApp.API.Delegates
{
    // The helpers the page's "utils" host object offers (ScriptingObjectUtils).
    public interface IScriptingObjectUtilsDelegate
    {
        bool InstallerAlreadyRunning();
        string OpenSelectFolderPicker(string description);
        bool OpenDefaultBrowser(string url);
        string GetFileContent(string path);
    }
}
