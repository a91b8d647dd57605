/*
 * Answers utility calls from the installer's scripting bridge: whether another installer instance
 * is running, a folder picker that refuses OneDrive locations and stores the chosen folder in the
 * installer options, default-browser launching, and reading text files under an "app" subfolder of
 * the constructor path. Errors are logged and returned as false or an empty string rather than
 * thrown. OpenSelectFolderPicker relies on IsOneDriveFolder, which checks the OneDrive environment
 * roots before falling back to folder names.
 */
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.SharedFramework.DefaultBrowser;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.WebApp.API.Delegates;
using System;
using System.IO;
using System.Windows.Forms;

namespace GarleTro.WebApp.API.DelegateHandlers
{
    public class ScriptingObjectUtilsDelegateHandler : IScriptingObjectUtilsDelegate
    {
        /// <summary>
        /// The logger is static because the static IsOneDriveFolder also writes to it.
        /// </summary>
        private static ILogger _logger = LogHelper.GetLogger();
        private readonly string _appPath;
        private readonly IIxneviaInstaller _ixneviaInstaller;

        //Environment variables OneDrive injects for its account / configured OneDrive roots.
        private static readonly string[] kOneDriveEnvironmentVariables =
        {
            "OneDrive",
            "OneDriveConsumer",
            "OneDriveCommercial"
        };

        private const string kOneDriveFolderMessage =
            "Ixnevia can't be installed inside a OneDrive folder.\n\n" +
            "OneDrive can turn synced files into online-only placeholders, which stops Ixnevia from starting.\n\n" +
            "Please choose a folder outside OneDrive.";

        public ScriptingObjectUtilsDelegateHandler(string path, IIxneviaInstaller IxneviaInstaller)
        {
            // GetFileContent resolves every request against this root, e.g. path "C:\Inst" gives
            // "C:\Inst\app".
            _appPath = Path.Combine(path, "app");
            _ixneviaInstaller = IxneviaInstaller;
        }

        public bool InstallerAlreadyRunning()
        {
            return InstallerSingletonMutex.InstallerAlreadyRunning(silent: false);
        }

        public string OpenSelectFolderPicker(string description)
        {
            FolderBrowserDialog dialog;

            //Loop so the user can pick another folder if they selected a OneDrive one.
            while (true)
            {
                // A new dialog is built on each pass because the loop shows the picker again after
                // a rejected folder.
                dialog = new FolderBrowserDialog();
                dialog.ShowNewFolderButton = true;

                if (!string.IsNullOrEmpty(description))
                {
                    dialog.Description = description;
                }

                // Cancelling returns an empty string and leaves ChangedInstallPath as it was.
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return "";
                }

                //Don't install inside OneDrive: OneDrive turns synced files into online-only
                //placeholders, so Ixnevia can't start.
                if (IsOneDriveFolder(dialog.SelectedPath))
                {
                    _logger.LogWarning("Rejected OneDrive install folder: " + dialog.SelectedPath);
                    MessageBox.Show(kOneDriveFolderMessage, "Ixnevia Installer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // This reopens the picker, so only a folder that is not in OneDrive reaches
                    // the break.
                    continue;
                }

                break;
            }

            _ixneviaInstaller.Options.ChangedInstallPath = dialog.SelectedPath;
            return dialog.SelectedPath;
        }

        //True when the path sits inside a OneDrive folder (any configured OneDrive root, or a
        //folder whose name is "OneDrive" / "OneDrive - <account>").
        private static bool IsOneDriveFolder(string i_Path)
        {
            try
            {
                if (string.IsNullOrEmpty(i_Path)) return false;

                // Trimming the trailing separator makes "C:\Users\a\OneDrive\" and the root
                // "C:\Users\a\OneDrive" compare equal, and GetFullPath resolves relative segments
                // first.
                string normalizedPath = Path.GetFullPath(i_Path).TrimEnd(Path.DirectorySeparatorChar);

                //Check the known OneDrive root locations OneDrive sets in the environment.
                foreach (string envVar in kOneDriveEnvironmentVariables)
                {
                    string root = Environment.GetEnvironmentVariable(envVar);
                    if (string.IsNullOrEmpty(root)) continue;

                    root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
                    // Adding the separator before StartsWith stops "C:\Users\a\OneDriveX" from
                    // matching the root "C:\Users\a\OneDrive", while "C:\Users\a\OneDrive\Apps"
                    // still matches.
                    if (normalizedPath.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                        normalizedPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                //Fallback: any path segment named like a OneDrive folder.
                foreach (string segment in normalizedPath.Split(Path.DirectorySeparatorChar))
                {
                    // For example, "D:\OneDrive - Work\Apps" matches the second test even when no
                    // OneDrive variable is set.
                    if (segment.Equals("OneDrive", StringComparison.OrdinalIgnoreCase) ||
                        segment.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                // A path that GetFullPath cannot resolve is treated as outside OneDrive, so the
                // picker accepts it.
                _logger.LogErrorEx("Failed to test path for OneDrive: " + i_Path, ex);
                return false;
            }
        }

        public bool OpenDefaultBrowser(string url)
        {
            try
            {
                // An exception from the launcher is logged and reported as false, the same result
                // as a failed launch.
                return BrowserLauncher.Launch(url);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx($"failed launching default browser for: {url}", ex);
                return false;
            }
        }

        public string GetFileContent(string path)
        {
            try
            {
                string basePath = Path.GetFullPath(_appPath);
                // The trailing separator makes the prefix test require the whole folder name, so
                // "C:\Inst\appdata\x" does not pass as being under "C:\Inst\app".
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                // GetFullPath collapses "..", so "..\x.txt" resolves to "C:\Inst\x.txt" and fails
                // the prefix check. An absolute argument replaces _appPath in Combine and is
                // accepted only if it lies inside the folder.
                string filePath = Path.GetFullPath(Path.Combine(_appPath, path));
                if (!filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("getFileContent: path outside app folder: " + path);
                    return string.Empty;
                }
                if (!File.Exists(filePath))
                {
                    _logger.LogWarning("getFileContent: file not found: " + filePath);
                    return string.Empty;
                }
                // Callers cannot tell an empty file from a rejected, missing or unreadable one,
                // because all of these return an empty string.
                return File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx($"failed reading file content {path}", ex);
            }

            return string.Empty;
        }
    }
}
