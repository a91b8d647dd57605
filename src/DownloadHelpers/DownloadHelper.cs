/*
 * Downloads one file asynchronously, using a new WebClient for each attempt and passing every
 * progress report on as FileDownloadProgressChanged. Each report also re-arms a one-shot
 * connectivity timer. If the timer fires while the client is busy, it cancels the download and
 * marks the cancel either for a restart (silent installs) or as a timeout error.
 * OnDownloadFileCompleted then restarts, turns the cancel into an error, or hands the result to
 * HandleDownloadFileCompleted. That method retries until kMaxAttempts starts are used, and on
 * success or final failure it reports the outcome and sets OwningInstaller.InstallerState to
 * NextState, so the owner moves on either way.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Timers;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;

namespace GarleTro.DownloadHelpers
{
    /// <summary>
    /// Downloads one file with a WebClient: reports its progress through FileDownloadProgressChanged,
    /// cancels it when no byte arrives for the timeout and retries it. When the download is done the
    /// owning installer moves to NextState (a failed download is reported as FinishedUnsuccessfully).
    /// </summary>
    public class DownloadHelper : IDisposable
    {
        /// <summary>
        /// Counts every start: the first download, each retry and each stall restart all add one.
        /// With 3, a file is tried at most three times before it is reported as
        /// FinishedUnsuccessfully.
        /// </summary>
        private const int kMaxAttempts = 3;

        private static readonly ILogger _logger = LogHelper.GetLogger();

        /// <summary>
        /// Fixed at construction. When false the timer exists but is never started, so a stalled
        /// download is left to the WebClient alone.
        /// </summary>
        private readonly bool m_UseConnectivityTimer;
        /// <summary>
        /// Kept together with m_LastUrl so a stall restart can start the same download again.
        /// </summary>
        private string m_LastTarget;
        private int m_Attempts;
        /// <summary>
        /// Set on the timer's thread when a silent install's stalled download is cancelled.
        /// OnDownloadFileCompleted reads and clears it, so only the cancel the timer caused leads
        /// to a restart.
        /// </summary>
        private bool m_RestartAfterCancel;
        // the connectivity timer's thread and the download's completion take turns on m_RestartAfterCancel and _downloadException
        private readonly object m_TimerLock = new object();

        protected Uri m_LastUrl;
        protected bool m_HasDownloadError;
        protected Timer m_ConnectivityTimer;
        /// <summary>
        /// Set by the timer when a non-silent stalled download is cancelled. The cancelled
        /// completion is then rewritten to carry this TimeoutException. A retry clears it.
        /// </summary>
        protected Exception _downloadException;

        public event EventHandler<FileDownloadProgressEventArgs> FileDownloadProgressChanged;

        public IIxneviaInstaller OwningInstaller { get; private set; }

        public eInstallerState NextState { get; private set; }

        public WebClient WebClient { get; private set; }

        public DownloadProgress FileDownloadProgress { get; private set; }

        /// <param name="i_UseConnectivityTimer">cancel (and retry) the download when no byte arrives for i_DownloadTimeout ms</param>
        public DownloadHelper(IIxneviaInstaller i_Owner, eInstallerState i_NextState, bool i_UseConnectivityTimer, int i_DownloadTimeout)
        {
            OwningInstaller = i_Owner;
            NextState = i_NextState;
            m_UseConnectivityTimer = i_UseConnectivityTimer;

            // AutoReset false makes the timer fire once per arming. Because every progress report
            // re-arms it, it fires only after i_DownloadTimeout ms with no report at all, e.g.
            // 60000 ms as the installer passes it.
            m_ConnectivityTimer = new Timer(i_DownloadTimeout) { AutoReset = false };
            m_ConnectivityTimer.Elapsed += OnConnectivityTimerElapsed;
        }

        // A silent install has nobody to press "retry": a stalled download is started over.
        protected virtual bool RestartStalledDownloadWhenSilent => true;

        /// <summary>
        /// Counts the attempt and starts it. The retry path comes through here too, while a stall
        /// restart counts itself and calls StartDownload directly.
        /// </summary>
        public virtual void BeginDownload(Uri i_URL, string i_Target)
        {
            m_Attempts++;
            StartDownload(i_URL, i_Target);
        }

        private void StartDownload(Uri i_URL, string i_Target)
        {
            m_LastUrl = i_URL;
            m_LastTarget = i_Target;
            m_HasDownloadError = false;

            // The previous client is unhooked and disposed first, so its late events cannot reach
            // this helper once the new attempt runs.
            DisposeWebClient();
            FileDownloadProgress?.Dispose();
            FileDownloadProgress = new DownloadProgress(i_URL.OriginalString);

            WebClient = new WebClient();
            WebClient.DownloadProgressChanged += OnDownloadProgressChanged;
            WebClient.DownloadFileCompleted += OnDownloadFileCompleted;

            LogInfo("Downloading {0} to {1} (attempt {2})", i_URL, i_Target, m_Attempts);
            // Armed before DownloadFileAsync, so a download that never reports any progress is
            // still cancelled after the timeout.
            RestartConnectivityTimer();
            // The target is also passed as the user token. It comes back as e.UserState, which the
            // retry path uses as the target.
            WebClient.DownloadFileAsync(i_URL, i_Target, i_Target);
        }

        private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Every report counts as activity, even one with no new bytes, and pushes the stall
            // cancel back by a full interval.
            RestartConnectivityTimer();
            FileDownloadProgress.UpdateProgress(e.BytesReceived, e.ProgressPercentage, e.TotalBytesToReceive);
            onFileDownloadProgressChanged(new FileDownloadProgressEventArgs
                { FileDownloadProgress = FileDownloadProgress, DownloadState = eDownloadState.Downloading });
        }

        private void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            bool restart;
            // Shares the lock with OnConnectivityTimerElapsed so the flag is read and cleared as
            // one step. A cancel the timer did not cause finds it false.
            lock (m_TimerLock)
            {
                restart = m_RestartAfterCancel && e.Cancelled;
                m_RestartAfterCancel = false;
            }

            // a restart is an attempt too: a download that keeps stalling ends as a failed one
            if (restart && m_Attempts < kMaxAttempts)
            {
                m_Attempts++;
                LogInfo("Restarting the stalled download of {0}", m_LastUrl);
                // Same URL and target with a new client. StartDownload re-arms the timer, so the
                // stall check keeps running across restarts.
                StartDownload(m_LastUrl, m_LastTarget);
                return;
            }

            // When the timer cancelled a non-silent download, the completion is rebuilt with the
            // TimeoutException as its error. The retry and failure paths then log and report a
            // timeout rather than a bare cancel.
            if (e.Cancelled && _downloadException != null)
            {
                e = new AsyncCompletedEventArgs(_downloadException, true, e.UserState);
            }

            HandleDownloadFileCompleted(sender, e);
        }

        protected virtual void HandleDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Stopped first so the timer cannot cancel anything while the outcome is reported or a
            // retry starts.
            m_ConnectivityTimer.Stop();

            if (e.Error == null && !e.Cancelled)
            {
                LogInfo("Downloaded {0}", m_LastUrl);
                onFileDownloadProgressChanged(new FileDownloadProgressEventArgs
                    { FileDownloadProgress = FileDownloadProgress, DownloadState = eDownloadState.FinishedSuccessfully });
                // The event is raised before the state is set, so its listeners (for instance one
                // that starts the next file) act before the owner moves on.
                OwningInstaller.InstallerState = NextState;
                return;
            }

            if (m_Attempts < kMaxAttempts)
            {
                // Example: after a first failure m_Attempts is 1, which is below 3, so the
                // download is retried as attempt 2. The timeout error is cleared so a later
                // failure of another kind is not reported as a timeout.
                _logger.LogInfoEx(string.Format("Failed to download {0} {1} times, retrying", m_LastUrl, m_Attempts), e.Error);
                _downloadException = null;
                BeginDownload(m_LastUrl, e.UserState?.ToString());
                return;
            }

            // Reached when the third attempt fails. The owner still moves to NextState; the
            // FinishedUnsuccessfully event is the only sign that the download failed.
            CatchException("Failed to download " + m_LastUrl, e.Error);
            onFileDownloadProgressChanged(new FileDownloadProgressEventArgs
            {
                FileDownloadProgress = FileDownloadProgress,
                DownloadState = eDownloadState.FinishedUnsuccessfully,
                Message = e.Error?.Message
            });
            OwningInstaller.InstallerState = NextState;
        }

        /// <summary>
        /// The download failed for good: reported as ErrorDownloading with the error's message.
        /// </summary>
        protected void downloadFailed(AsyncCompletedEventArgs e)
        {
            m_HasDownloadError = true;
            m_ConnectivityTimer.Stop();
            // Falls back to the timer's TimeoutException when the completion carries no error.
            // With neither, the message reads "download cancelled".
            Exception error = e.Error ?? _downloadException;
            CatchException("Failed to download " + m_LastUrl, error);
            onFileDownloadProgressChanged(new FileDownloadProgressEventArgs
            {
                FileDownloadProgress = FileDownloadProgress,
                DownloadState = eDownloadState.ErrorDownloading,
                Message = error?.Message ?? "download cancelled"
            });
        }

        private void RestartConnectivityTimer()
        {
            if (!m_UseConnectivityTimer)
            {
                return;
            }

            // Stop followed by Start resets the countdown to the full interval.
            m_ConnectivityTimer.Stop();
            m_ConnectivityTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread because the timer has no synchronizing object, hence the
        /// lock it shares with OnDownloadFileCompleted.
        /// </summary>
        private void OnConnectivityTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (m_TimerLock)
            {
                // fired as the download completed: nothing to cancel
                if (WebClient == null || !WebClient.IsBusy)
                {
                    return;
                }

                LogInfo("No data received from {0} for {1} ms", m_LastUrl, m_ConnectivityTimer.Interval);

                // In a silent install, while the virtual RestartStalledDownloadWhenSilent stays
                // true, the cancel is flagged for a restart. Otherwise it is recorded as a timeout
                // that ends in the retry or failure path.
                if (OwningInstaller.IsSilentInstall && RestartStalledDownloadWhenSilent)
                {
                    m_RestartAfterCancel = true;
                }
                else
                {
                    _downloadException = new TimeoutException("No data received from " + m_LastUrl);
                }

                // CancelAsync only asks for the cancel. The decision is acted on later in
                // OnDownloadFileCompleted, when the client completes with Cancelled set.
                WebClient.CancelAsync();
            }
        }

        protected virtual void onFileDownloadProgressChanged(FileDownloadProgressEventArgs fileDownloadProgressEventArgs)
        {
            FileDownloadProgressChanged?.Invoke(this, fileDownloadProgressEventArgs);
        }

        protected void LogInfo(string i_Format, params object[] i_Args)
        {
            _logger.LogInfo(i_Format, i_Args);
        }

        protected void CatchException(string i_Message, Exception ex)
        {
            _logger.HandleCatch(ex, i_Message);
        }

        /// <summary>
        /// Nobody hears this helper's progress any more.
        /// </summary>
        public void DisposeEvents()
        {
            // Drops every subscriber, so a helper that keeps running after being replaced raises
            // its events to nobody.
            FileDownloadProgressChanged = null;
        }

        private void DisposeWebClient()
        {
            if (WebClient == null)
            {
                return;
            }

            WebClient.DownloadProgressChanged -= OnDownloadProgressChanged;
            WebClient.DownloadFileCompleted -= OnDownloadFileCompleted;
            WebClient.Dispose();
        }

        public virtual void Dispose()
        {
            // The timer is stopped before it is disposed; the running download is cancelled before
            // its client is unhooked and disposed.
            m_ConnectivityTimer.Stop();
            m_ConnectivityTimer.Dispose();
            WebClient?.CancelAsync();
            DisposeWebClient();
            FileDownloadProgress?.Dispose();
        }
    }
}
