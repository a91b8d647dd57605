/*
 * Downloads the installer's setup package, checks it and moves the installer to its next state.
 * BeginDownload first looks for a previously saved setup whose checksum still matches and, if
 * found, skips the download; otherwise it starts the base download. EvaluateDownloadSpeed may
 * cancel a slow transfer. HandleDownloadFileCompleted then chooses post-processing, a retry on the
 * same URL, one switch to an alternative host, or the error state. PostProcessDownload extracts
 * the archive in a temp folder, verifies the checksum, copies the result to the saved location and
 * advances the installer. The attempt, alternative and speed fields persist across these steps
 * until Reset clears them.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Security.Cryptography;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.SharedFramework;
using GarleTro.Enums;
using Sentry;
using UpdaterService;

namespace GarleTro.DownloadHelpers
{
    public class DownloadSetupHelper : DownloadHelper
    {
        private const string kPostDownloadThreadName = "Post Download Processing";
        private const string kRangeNotSatisfiableErrorMessage = "The remote server returned an error: (416) Requested Range Not Satisfiable.";
        private const string kHardCodedAltDownloadDomain = "setup.example";
        /// <summary>
        /// Default download timeout in milliseconds (600000, i.e. ten minutes), passed to the base
        /// class.
        /// </summary>
        private const int kDownloadSetupTimeout = 600000;
        /// <summary>
        /// The speed rule compares AverageDownloadRate against this limit. kSlowDownladTimout is
        /// how long, in milliseconds, the rate may stay at or below it before the download is
        /// cancelled.
        /// </summary>
        private const int kMinDownloadRate = 1000;
        private const int kSlowDownladTimout = 10000;
        
        private readonly bool m_TesterMode;

        private static readonly ILogger _logger = LogHelper.GetLogger();

        /// <summary>
        /// _downloadAttempts counts each start of a base download, including the first.
        /// </summary>
        private const int kMaxAttempts = 3;
        private int _downloadAttempts;
        private bool _triedAlternative;
        private bool _slowDonwloadDetected;
        private DateTime _slowDlDetectedTimestamp = DateTime.MinValue;
        private bool _slowDonwloadStopped;
        
        public string SetupVersion { get; set; }

        public string SetupChecksumMD5 { get; set; }

        public string SetupChecksumSHA1 { get; set; }

        public DownloadSetupHelper(IIxneviaInstaller i_Owner, eInstallerState i_NextState, bool i_TesterMode, int downloadTimeout = kDownloadSetupTimeout)
            : base(i_Owner, i_NextState, true, downloadTimeout)
        {
            m_TesterMode = i_TesterMode;
        }

        protected override void onFileDownloadProgressChanged(FileDownloadProgressEventArgs fileDownloadProgressEventArgs)
        {
            EvaluateDownloadSpeed(fileDownloadProgressEventArgs);
            base.onFileDownloadProgressChanged(fileDownloadProgressEventArgs);
        }

        private void EvaluateDownloadSpeed(FileDownloadProgressEventArgs e)
        {
            // this function is to evaluate the download process it looks at how much kb/s was the setup downloading in the last couple of seconds
            // if the speed will not rise above 1000Kb/s it will stop after kSlowDownladTimout(10s) and switch to an alternative download
            // the func will only check for download speeds if it didn't try to switch already (new server will not move to anoter CDN) and if it didn't switch in the past (we trust the new CDN now)
            try
            {
                if (e.DownloadState != eDownloadState.Downloading)
                    return;

                // Monitoring stops for good once a slow download was cancelled or the alternative
                // host is in use, so a download is switched away for speed at most once.
                if (_slowDonwloadStopped || FileDownloadProgress == null || _triedAlternative)
                    return;

                var currentDownloadRate = (int)(FileDownloadProgress?.AverageDownloadRate);

                // A zero or negative average, such as at the very start of a transfer, is ignored
                // rather than counted as slow.
                if (currentDownloadRate == 0 || currentDownloadRate < 0)
                    return;

                // The first sample below the limit only starts the clock; e.g. a rate of 600 at
                // time 0 records the timestamp and returns.
                if (!_slowDonwloadDetected && currentDownloadRate < kMinDownloadRate)
                {
                    _slowDonwloadDetected = true;
                    _slowDlDetectedTimestamp = DateTime.Now;
                    return;
                }

                if (!_slowDonwloadDetected)
                    return;

                var timeSinceDetection = (DateTime.Now - _slowDlDetectedTimestamp).TotalMilliseconds;

                // Samples within the first second after detection are ignored.
                if (timeSinceDetection < 1000)
                    return;

                // After that first second, a rate above the limit clears the detection. A rate at
                // or below it cancels the transfer once more than 10000 ms have passed, e.g. 900
                // at 10.5 s. A rate of exactly 1000 never starts detection but keeps an existing
                // one running.
                if (currentDownloadRate > kMinDownloadRate)
                {
                    _slowDonwloadDetected = false;
                    _slowDlDetectedTimestamp = DateTime.MinValue;
                    return;
                }

                if (currentDownloadRate <= kMinDownloadRate)
                {
                    if ((DateTime.Now - _slowDlDetectedTimestamp).TotalMilliseconds > kSlowDownladTimout)
                    {
                        _slowDonwloadStopped = true;
                        // The cancelled completion is recognised in HandleDownloadFileCompleted
                        // through _slowDonwloadStopped and restarted on the alternative URI.
                        WebClient.CancelAsync();
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogErrorEx("speed test error",exception);
            }
        }

        /// <summary>
        /// Clears the counters and flags so the next BeginDownload starts with a full set of
        /// attempts, speed monitoring and a fresh chance at the alternative host.
        /// </summary>
        public void Reset()
        {
            _downloadAttempts = 0;
            _triedAlternative = false;
            _downloadException = null;
            _slowDonwloadDetected = false;
            _slowDlDetectedTimestamp = DateTime.MinValue;
            _slowDonwloadStopped = false;
        }

        /// <summary>
        /// Every start, including the retries and the alternative-host switch from
        /// HandleDownloadFileCompleted, goes through the saved-file check below rather than
        /// straight to the base download.
        /// </summary>
        public override void BeginDownload(Uri i_URL, string i_Target)
        {
            PreTestCheckSumAsync(i_URL, i_Target);
        }

        private void PreTestCheckSumAsync(Uri i_URL, string i_Target)
        {
            AsyncAction asyncAction = new AsyncAction(() =>
                {
                    //This is here in order to give the calling method a breather so it can 
                    // unwind the stack and only then start checkSum test which
                    // will cause UI thread notifications and stack troubles
                    System.Threading.Thread.Sleep(1000);
                    _downloadException = null;
                    // If an old file at the target cannot be deleted, the download goes to a
                    // sibling name with "2" appended, e.g. C:\t\setup.7z becomes C:\t\setup2.7z.
                    if (File.Exists(i_Target) && !FilesHelper.SafeDeleteFile(i_Target, true))
                    {
                        var fileName = Path.GetFileNameWithoutExtension(i_Target);
                        i_Target = Path.Combine(Path.GetDirectoryName(i_Target), fileName + "2" + Path.GetExtension(i_Target));
                    }

                    string filepath = (OwningInstaller as IxneviaInstaller)?.SetupSavedLocation;
                    // A real download starts only when the saved setup is missing or fails
                    // TestChecksum, and only that path increments _downloadAttempts.
                    if (filepath == null || !File.Exists(filepath))
                    {
                        _downloadAttempts++;
                        base.BeginDownload(i_URL, i_Target);
                        return;
                    }

                    _logger.LogInfo("Testing saved setup file checksum: " + filepath);
                    if (!TestChecksum(filepath))
                    {
                        _downloadAttempts++;
                        base.BeginDownload(i_URL, i_Target);
                        return;
                    }

                    _logger.LogInfo("Installing setup up from saved location" + filepath);
                    OwningInstaller.Analytics.UsingPreviouslyDownloadedSetup(filepath);

                    // A saved setup that passes the checksum skips download, extraction and
                    // copying, and moves the installer straight to NextState.
                    OwningInstaller.InstallerState = NextState;
                }
            );
            asyncAction.BeginInvoke(null,null);
        }


        protected override void HandleDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (m_HasDownloadError)
            {
                return;
            }

            // True only while the alternative host has not been tried and GetAlternativeSetupUri
            // returns a URI for the last URL.
            var hasAlternativeUri = !_triedAlternative && GetAlternativeSetupUri(m_LastUrl) != null;

            if (hasAlternativeUri) // if we don't have an alternative uri we don't really need to check this.
            {
                if (DidCancelDuetoDownloadSpeed(e.UserState?.ToString()))
                    return;
            }

            // A 416 Range Not Satisfiable error is matched by its exact message text and handled
            // like a successful download, going on to post-processing.
            if ((e.Error == null && !e.Cancelled) || (e.Error != null && e.Error.Message == kRangeNotSatisfiableErrorMessage))
            {
                m_ConnectivityTimer.Stop();
                PostProcessDownloadAsync();
            }
            else
            {
                // Trace with both hosts available: the first start sets the count to 1, and two
                // failures retry at 2 and 3. The third failure switches to the alternative host,
                // whose start raises the count to 4. If that fails too, hasAlternativeUri is false
                // and the installer goes to ErrorState, so the alternative host gets exactly one
                // try.
                if (_downloadAttempts < kMaxAttempts)
                {
                    _logger.LogErrorEx(string.Format("Failed to download setup {0} times, retrying", _downloadAttempts), e.Error);

                    // The target path for the retry is taken from the completion's UserState text.
                    BeginDownload(m_LastUrl, e.UserState?.ToString());
                    _downloadException = e.Error;
                    return;
                }

                if (hasAlternativeUri)
                {
                    _logger.LogInfoEx("Trying to download setup using alternative url", e.Error);
                    SentryReporter.Instance.Capture(e.Error);

                    BeginDownload(GetAlternativeSetupUri(m_LastUrl), e.UserState?.ToString());
                    _triedAlternative = true;
                    return;
                }

                downloadFailed(e);
                OwningInstaller.InstallerState = eInstallerState.ErrorState;

            }
        }

        /// <summary>
        /// Returns true when the speed monitor cancelled the transfer, after restarting it on the
        /// alternative host, so the cancellation is not counted as a failed attempt.
        /// </summary>
        private bool DidCancelDuetoDownloadSpeed(string target)
        {
            if (_slowDonwloadStopped)
            {
               _logger.LogInfo("Slow Download Detected, Trying to download setup using alternative url");
               OwningInstaller.Analytics.SlowDownladDetected();
               BeginDownload(GetAlternativeSetupUri(m_LastUrl), target);
               _triedAlternative = true;
               return true;
            }

            return false;
        }

        private void PostProcessDownloadAsync()
        {
            AsyncAction asyncAction = new AsyncAction(() =>
            {
                PostProcessDownload();
            });
            // ended, so that an exception of the post processing is not lost
            asyncAction.BeginInvoke(asyncAction.EndInvoke, null);
        }

        /// <summary>
        /// The base version reads the archive from the folder named after SetupVersion under the
        /// temp path and extracts it there. It then expects the extracted setup file in that same
        /// folder.
        /// </summary>
        protected virtual void PostProcessDownload()
        {
            // In tester mode the thread waits 10 s and beeps before post-processing goes on.
            if (m_TesterMode)
            {
                LogInfo("Tester mode - 10 seconds idle now...");
                System.Threading.Thread.Sleep(10000);
                SystemSounds.Beep.Play();
            }

            if (_triedAlternative)
            {
                OwningInstaller.Analytics.ErrorMessage(eInstallerErrorCode.AlternativeDownloadSuccess, null, null);
            }

            string setupTempFolder = Path.Combine(Path.GetTempPath(), SetupVersion);
            string setup7ZipTempLocation = Path.Combine(setupTempFolder, CommonUpdaterMethods.k_7zSetupFileName);
            string setupTempLocation = Path.Combine(setupTempFolder, CommonUpdaterMethods.k_SetupFileName);
            string setupSavedLocation = ((IxneviaInstaller)OwningInstaller).SetupSavedLocation;

            eExtractResult result = extractNsisSetup(setup7ZipTempLocation);
            LogInfo("Extract result: " + result);
            LogInfo($"Setup Checksum MD5 from server: {SetupChecksumMD5}. \n Setup Checksum SH1 from server: {SetupChecksumSHA1}.");

            // On extraction failure the progress event reports ErrorExtracting and the installer
            // state is left unchanged.
            if (result != eExtractResult.Success)
            {               
                LogInfo($"Failed to extract setup file [error: {result}]");
                onFileDownloadProgressChanged(new FileDownloadProgressEventArgs {FileDownloadProgress = FileDownloadProgress, DownloadState = eDownloadState.ErrorExtracting});
                return;
            }

            // A bad checksum deletes the extracted setup, reports ErrorCheckSum and likewise
            // leaves the installer state as it was.
            if (!TestChecksum(setupTempLocation))
            {
                LogInfo("Downloaded Setup File did not pass checksum");
                onFileDownloadProgressChanged(new FileDownloadProgressEventArgs
                    {FileDownloadProgress = FileDownloadProgress, DownloadState = eDownloadState.ErrorCheckSum});
                try
                {
                    File.Delete(setupTempLocation);
                }
                catch (Exception ex)
                {
                    CatchException("Unable to delete bad checksum downloaded msi file", ex);
                }

                return;
            }

            if (!Directory.Exists(Path.GetDirectoryName(setupSavedLocation)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(setupSavedLocation));
            }

            // Overwrites the saved location, whose folder is created if missing;
            // PreTestCheckSumAsync looks there for a reusable setup on a later start.
            File.Copy(setupTempLocation, setupSavedLocation, true);
            LogInfo("Copying {0} to {1}", setupTempLocation, setupSavedLocation );
            //clean temp 
            try
            {
                // Removal of the temp folder is best effort, and a failure does not stop the
                // remaining steps.
                Directory.Delete(setupTempFolder, true);
            }
            catch (Exception)
            {
                // ignored - if failed to delete temp - whatever...
            }

            // BytesReceived is cast to int for the bandwidth report.
            OwningInstaller.Analytics.SendSetupDownloadBandwidth(((IxneviaInstaller)OwningInstaller).SetupUrl,
                (int) FileDownloadProgress.BytesReceived);

            OwningInstaller.Analytics.SendSetupDownloadAverage(((IxneviaInstaller)OwningInstaller).SetupUrl,
                FileDownloadProgress.AverageDownloadRate);

            onFileDownloadProgressChanged(new FileDownloadProgressEventArgs
                {FileDownloadProgress = FileDownloadProgress, DownloadState = eDownloadState.FinishedSuccessfully});

            OwningInstaller.InstallerState = NextState;
        }

        /// <summary>
        /// Reports the Extracting state, then requires nsis7z.dll in the process's current working
        /// directory before calling Nsis7zHandler. A missing DLL and an extraction exception map to
        /// separate results.
        /// </summary>
        private eExtractResult extractNsisSetup(string Setup7ZipTempLocation)
        {
            onFileDownloadProgressChanged(new FileDownloadProgressEventArgs
                {FileDownloadProgress = FileDownloadProgress, DownloadState = eDownloadState.Extracting});

            string tempDirectoryLocationForExtraction = Path.GetDirectoryName(Setup7ZipTempLocation);

            LogInfo("Extracting file {0} to {1}", Setup7ZipTempLocation, tempDirectoryLocationForExtraction);

            if (false == File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "nsis7z.dll")))
            {
                _logger.LogError("Could not find nsis7z.dll!");
                return eExtractResult.Nsis7zDllNotFound;
            }

            try
            {
                IxneVia.Client.CommonUtils.Nsis7zHandler.Extract(Setup7ZipTempLocation,
                    tempDirectoryLocationForExtraction);
            }
            catch (Exception ex)
            {
                CatchException("extract file error", ex);
                return eExtractResult.ExtractError;
            }

            return eExtractResult.Success;
        }

        private enum eExtractResult
        {
            Success,
            Nsis7zDllNotFound,
            ExtractError,
        }

        /// <summary>
        /// Each call, including the check of a saved setup, first reports the CheckSumTest state. A
        /// SHA1 value is tried first when one was supplied, but a SHA1 mismatch is only logged; the
        /// MD5 comparison that follows decides the result.
        /// </summary>
        private bool TestChecksum(string filepath)
        {
            string error = string.Empty;

            onFileDownloadProgressChanged(new FileDownloadProgressEventArgs
                {FileDownloadProgress = FileDownloadProgress, DownloadState = eDownloadState.CheckSumTest});

            if (!string.IsNullOrEmpty(SetupChecksumSHA1))
            {
                if (FilesHelper.TestChecksum(HashAlgorithmHelper.HashType.SHA1, filepath, SetupChecksumSHA1, ref error))
                {
                    return true;
                }
                else
                {
                    LogInfo($"Downloaded Setup [{filepath}] File did not pass SHA1 file check: {error}");
                }
            }

            if (FilesHelper.TestChecksum(HashAlgorithmHelper.HashType.MD5, filepath, SetupChecksumMD5, ref error))
            {
                return true;
            }
            else
            {
                LogInfo($"Downloaded Setup [{filepath}] File did not pass MD5 file check: {error}");
            }

            return false;
        }

        protected virtual Uri GetAlternativeSetupUri(Uri setupUri)
        {
            try
            {
                var newUriBuilder = new UriBuilder(setupUri?.OriginalString)
                    { Host = kHardCodedAltDownloadDomain, Scheme = "http", Port = 80 };
                return newUriBuilder.Uri;
            }
            catch
            {
            }

            return null;
        }
    }
}
