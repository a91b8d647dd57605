/*
 * Persists uninstall bookkeeping (the last known username, extensions with active subscriptions,
 * installed package ids and installed extension manifest paths) in an INI file under the local
 * application data "Uninstall" folder. SafeGet is the only way to get an instance: the private
 * constructor opens the file and loads every list, and a failure yields null. Each list is stored
 * as its own section, with keys "1", "2", … in list order. Every mutator changes the in-memory
 * list first and then rewrites that whole section, so the file always mirrors the list after the
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;
using IxneviaUpdater;
using UpdaterService;

namespace UninstallerService
{
    public class UninstallInfo
    {
        /// <summary>
        /// Static, so one logger is shared by all instances and is also used by SafeGet when
        /// construction fails.
        /// </summary>
        private static ILogger _logger = LogHelper.GetLogger(false);

        //all the extensions whose subscriptions are still active
        public List<string> ExtensionsWithActiveSubscriptions { get; } = new List<string>();

        /// <summary>
        /// Mirrors the Packages section. Unlike the other two lists, its save path has no
        /// try/catch, so INI write errors reach the caller.
        /// </summary>
        public List<string> InstalledPackages { get; } = new List<string>();

        /// <summary>
        /// Mirrors the InstalledExtensionsPaths section. The add method skips a path that is
        /// already present, so entries stay unique when added one at a time.
        /// </summary>
        public List<string> InstalledExtensionsManifestPaths { get; } = new List<string>();

        private IniFile _infoIniFile;
        private const string kLastKnownUsername = "LastKnownUsername";
        /// <summary>
        /// Read from the General section once in the constructor. After that it changes only
        /// through the setter, which also writes it back.
        /// </summary>
        private string _lastKnownUsername;

        private enum Section
        {
            General,
            Subscriptions,
            Packages,
            InstalledExtensionsPaths,
            /// <summary>
            /// DownloadedExtensionsPaths is declared but is not read or written by this class.
            /// </summary>
            DownloadedExtensionsPaths
        }

        public string LastKnownUsername
        {
            get { return _lastKnownUsername; }
            internal set
            {
                _lastKnownUsername = value;
                // Writes to the file on every assignment, so the file keeps in step with the
                // property without a separate save call.
                _infoIniFile.IniWriteValue(Section.General.ToString(), kLastKnownUsername, _lastKnownUsername);
            }
        }

        internal void AddExtensionWithActiveSubscription(string extensionId)
        {
            ExtensionsWithActiveSubscriptions?.Add(extensionId);
            SaveExtensionsWithActiveSubscriptions();
        }

        internal void RemoveExtensionWithActiveSubscriptions(string extensionId)
        {
            ExtensionsWithActiveSubscriptions?.Remove(extensionId);
            SaveExtensionsWithActiveSubscriptions();
        }

        internal void SetExtensionsWithActiveSubscriptions(IEnumerable<string> extensionIds)
        {
            ExtensionsWithActiveSubscriptions?.Clear();
            ExtensionsWithActiveSubscriptions?.AddRange(extensionIds ?? new List<string>());
            SaveExtensionsWithActiveSubscriptions();
        }

        private void SaveExtensionsWithActiveSubscriptions()
        {
            try
            {
                if (ExtensionsWithActiveSubscriptions.Count == 0)
                {
                    DeleteSectionFromFile(UninstallInfo.Section.Subscriptions);
                    return;
                }

                // The section is cleared before the rewrite so that keys left over from a longer
                // list do not survive. For example, three stored entries reduced to two would
                // otherwise leave key "3" behind, and the next load would read it back.
                DeleteSectionFromFile(UninstallInfo.Section.Subscriptions);
                for (var i = 0; i < ExtensionsWithActiveSubscriptions.Count; i++)
                {
                    _infoIniFile.IniWriteValue(Section.Subscriptions.ToString(), (i + 1).ToString(),
                        ExtensionsWithActiveSubscriptions[i]);
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Failed to save active subscriptions", ex);
            }
        }

        internal void SetInstalledPackages(IEnumerable<string> installedPackages)
        {
            InstalledPackages.Clear();
            SaveInstalledPackages();
            // A null argument goes straight to List.AddRange, which throws ArgumentNullException.
            // By that point the section has already been emptied by the save above.
            InstalledPackages.AddRange(installedPackages);
            SaveInstalledPackages();
        }

        internal void AddInstalledPackage(string packageId)
        {
            InstalledPackages.Add(packageId);
            SaveInstalledPackages();
        }

        internal void RemoveInstalledPackage(string packageId)
        {
            InstalledPackages.Remove(packageId);
            SaveInstalledPackages();
        }

        /// <summary>
        /// Renumbers from 1 on every save, so a removal in the middle leaves no gap. This matters
        /// because loading stops at the first missing key.
        /// </summary>
        private void SaveInstalledPackages()
        {
            if (InstalledPackages.Count == 0)
            {
                DeleteSectionFromFile(UninstallInfo.Section.Packages);
                return;
            }

            DeleteSectionFromFile(UninstallInfo.Section.Packages);
            for (var i = 0; i < InstalledPackages.Count; i++)
            {
                _infoIniFile.IniWriteValue(Section.Packages.ToString(), (i + 1).ToString(), InstalledPackages[i]);
            }
        }

        private static string UninstallInfoFile
        {
            get
            {
                // Reading this property also creates the Uninstall folder if it does not exist
                // yet.
                return Path.Combine(IxneviaUninstallFolder, "info.ini");
            }
        }

        private static string IxneviaUninstallFolder
        {
            get
            {
                string uninstallFolder = Path.Combine(IxneviaInfo.IxneviaLocalApplicationData, "Uninstall");
                if (!Directory.Exists(uninstallFolder))
                {
                    Directory.CreateDirectory(uninstallFolder);
                }

                return uninstallFolder;
            }
        }

        /// <summary>
        /// Private: instances come only from SafeGet. Any exception thrown while opening or reading
        /// the file makes SafeGet return null, so callers must check the result.
        /// </summary>
        private UninstallInfo()
        {
            var infoFile = UninstallInfoFile;
            _logger.LogVerbose("Loading uninstall info from file: {0}", infoFile);
            _infoIniFile = new IniFile(infoFile);

            _lastKnownUsername = _infoIniFile.IniReadValue(Section.General.ToString(), kLastKnownUsername, true);

            InitActiveSubscritions();
            InitInstalledPackages();
            InitInstalledExtensionsManifestPaths();
        }

        internal void AddInstalledExtensionManifestPath(string path)
        {
            // This check makes adding an existing path a no-op that skips the file write.
            if (InstalledExtensionsManifestPaths.Contains(path))
            {
                return;
            }

            InstalledExtensionsManifestPaths.Add(path);
            SaveInstalledExtensionsManifestPaths();
        }

        internal void RemoveInstalledExtensionManifestPath(string path)
        {
            // An absent path returns early, so no rewrite happens.
            if (!InstalledExtensionsManifestPaths.Contains(path))
            {
                return;
            }

            InstalledExtensionsManifestPaths.Remove(path);
            SaveInstalledExtensionsManifestPaths();
        }

        internal void SetInstalledExtensionsManifestPaths(IEnumerable<string> paths)
        {
            InstalledExtensionsManifestPaths.Clear();
            SaveInstalledExtensionsManifestPaths();
            InstalledExtensionsManifestPaths.AddRange(paths??new List<string>());
            SaveInstalledExtensionsManifestPaths();
        }

        private void SaveInstalledExtensionsManifestPaths()
        {
            try
            {
                DeleteSectionFromFile(UninstallInfo.Section.InstalledExtensionsPaths);
                for (var i = 0; i < InstalledExtensionsManifestPaths.Count; i++)
                {
                    _infoIniFile.IniWriteValue(Section.InstalledExtensionsPaths.ToString(), (i + 1).ToString(), InstalledExtensionsManifestPaths[i]);
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Failed to save installed extensions paths", ex);
            }
        }

        private void DeleteSectionFromFile(Section section)
        {
            // Writes a null key and a null value for the section. Every save method relies on this
            // to clear the section before writing the current entries.
            _infoIniFile.IniWriteValue(section.ToString(), null, null);
        }

        public static UninstallInfo SafeGet()
        {
            try
            {
                // Exceptions are logged and turned into null, so a corrupt or unreadable file does
                // not propagate out of here.
                return new UninstallInfo();
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Failed initializing IxneviaInfo", ex);
                return null;
            }
        }

        private void InitActiveSubscritions()
        {
            // Keys are read as "1", "2", … until the first empty or missing value. For example,
            // stored keys 1, 2 and 4 load only the first two entries. The same scheme is used by
            // the two Init methods below.
            var extensionIndex = 1;
            string extensionId;
            do
            {
                extensionId = _infoIniFile.IniReadValue(Section.Subscriptions.ToString(), extensionIndex.ToString(), true);
                if (!string.IsNullOrEmpty(extensionId))
                {
                    ExtensionsWithActiveSubscriptions?.Add(extensionId);
                }
                extensionIndex++;
            } while (!string.IsNullOrEmpty(extensionId));
        }

        private void InitInstalledPackages()
        {
            var packageIndex = 1;
            string packageId;
            do
            {
                packageId = _infoIniFile.IniReadValue(Section.Packages.ToString(), packageIndex.ToString(), true);
                if (!string.IsNullOrEmpty(packageId))
                {
                    InstalledPackages?.Add(packageId);
                }
                packageIndex++;
            } while (!string.IsNullOrEmpty(packageId));
        }

        private void InitInstalledExtensionsManifestPaths()
        {
            var pathIndex = 1;
            string path;
            do
            {
                path = _infoIniFile.IniReadValue(Section.InstalledExtensionsPaths.ToString(), pathIndex.ToString(), true);
                if (!string.IsNullOrEmpty(path))
                {
                    InstalledExtensionsManifestPaths?.Add(path);
                }
                pathIndex++;
            } while (!string.IsNullOrEmpty(path));
        }
    }
}
