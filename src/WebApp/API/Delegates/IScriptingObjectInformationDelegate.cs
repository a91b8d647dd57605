/*
 * Gathers the queries the page's information host object makes of the installer: the parsed
 * Options, the install target, installed and OS-version checks, state times, content
 * recommendations and notification link URLs by id.
 */
using GarleTro.CommandLine;

namespace GarleTro.WebApp.API.Delegates
{
    // Where the page's "information" host object reads the installer's data (ScriptingObjectInformation).
    public interface IScriptingObjectInformationDelegate
    {
        Options GetOptions();
        string GetInstallationTargetDirectory();
        bool IsAlreadyInstalled();
        bool IsInsiderOSVersion();
        bool IsOSVersionSupported();
        string GetStateTimes();
        string GetContentRecommendation();
        string GetContentRecommendations();
        bool VideoEncoderSupport();
        string GetExperiements();
        string GetUrlForNotificationLink(string id);
    }
}
