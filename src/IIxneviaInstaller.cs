/*
 * Declares the contract for an installer object: read-only access to parsed command-line options,
 * install location, version and collected data, a few settable values, and methods for
 * initializing, installing, post-install work and exit reporting. Callers learn of state changes,
 * download progress, shutdown and top-most requests through four events rather than by polling.
 */
using System;
using System.Collections.Generic;
using IxneVia.Client.API;
using IxneVia.Client.CommonUtils.IxneviaAPI.DTOs;
using GarleTro.CommandLine;
using GarleTro.Enums;

namespace GarleTro
{
    public interface IIxneviaInstaller
    {
        /**
         * Provide access to the processed commandline parameters.
         */
        Options Options { get; }
        /**
         * Localized version and default path to where it should be installed
         */
        string DefaultInstallLocation { get; }
        string SetupVersion { get; }
        bool IsAlreadyInstalled { get; }
        /// <summary>
        /// Language, InstallerState and FinishType are the only settable properties, so they can
        /// change while the installer runs.
        /// </summary>
        string Language { get; set; }
        bool VideoEncoderSupport { get; }
        bool IsSilentInstall { get; }
        bool IsdotNetSetup { get; }
        bool IsDotNetVersionStandsForPrerequisite();

        // Current installation state.
        eInstallerState InstallerState { get; set; }

        InstallerParamters GlobalParamters { get; }

        IxneviaInstallerAnalytics Analytics { get; }

        Dictionary<string, double> StateTimes { get; }

        Dictionary<string, string> FinishTypeInfo { get; }

        List<string> RecommendedAppsToInstall { get; }

        Dictionary<string, BundledApp> BundledAppsData { get; }

        List<ContentRecommendation> ContentRecommendations { get; }

        IxneviaAPI IxneviaAPI { get; }

        void Init();
        /// <summary>
        /// Both parameters default to null, so callers may initialize with no callback and no
        /// parameters object.
        /// </summary>
        void InitializeInstaller(InstallIxneviaSetupCallback callback = null, object parameters = null);
        void StartInstallationProcess(InstallIxneviaSetupCallback callback);
        bool StartPostInstallationState();
        bool StartInstallingDotNetPrerequisiteState();
        void ExitReporting(ExitReason exitReason);
        bool StartInstallingState(bool skipClientRunningTest, ClientRunningCallback callback = null);
        void LaunchIxneviaAndCloseInstallerAsync(bool silent);
        void InstallElectronCRI();
        void ReGenerateFirstRunXmlAsync();
        void AddFailedBundledApp(string extensionId);
        void SetInstallationResultCallback(InstallIxneviaSetupCallback callback);
        void SendURLParams(URLParams urlParams);
        /// <summary>
        /// Gives two booleans, the return value and the out result; C# requires implementations to
        /// assign result before returning normally.
        /// </summary>
        bool SetInstallCriExtension(string extensionId, bool install, out bool result);
        void OnContentRecommendationImpression();
        eInstallerFinishTypes FinishType { get; set; }
        event EventHandler<InstallerStateChangedEventArgs> InstallerStateChanged;
        event EventHandler<FileDownloadProgressEventArgs> FileDownloadProgressChanged;
        /// <summary>
        /// ShuttingDown and TopMost carry plain EventArgs, so handlers get only the sender.
        /// </summary>
        event EventHandler<EventArgs> ShuttingDown;
        event EventHandler<EventArgs> TopMost;
    }
}
