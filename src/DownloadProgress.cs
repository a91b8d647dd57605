using Microsoft.Win32;
using System;
using System.IO;

namespace GarleTro
{
    public class DownloadProgress
    {
        private string m_FileName = null;

        public string FileUrl { get; set; }
        public DateTime DownloadFileStartingTime { get; set; } = new DateTime();
        public long TotalBytesToReceive { get; private set; }
        public double TotalMegaBytesToReceive { get; private set; }
        public long BytesReceived { get; set; }
        public long BytesReceivedSinceFirstTimeChange { get; set; } = 0;
        public double AverageDownloadRate { get; set; }
        public int ProgressPercentage { get; set; }
        public bool TimeChangedWhileDownloading { get; private set; } = false;
        public bool FirstTimeProgressChanged { get; private set; } = true;

        public String FileName
        {
            get
            {
                // Only need to calcualte it once, it is not going to change during the installation
                if (string.IsNullOrEmpty(m_FileName) && !string.IsNullOrEmpty(FileUrl))
                {
                    m_FileName = Path.GetFileName(FileUrl);
                }

                return m_FileName;
            }
        }

        public double MegaBytesReceived
        {
            get
            {
                // Bytes to mega bytes
                return BytesReceived / 1024.0 / 1024.0;
            }
        }

        public DownloadProgress(string i_FileUrl)
        {
            FileUrl = i_FileUrl;
        }

        public void FirstProgressChanged(DateTime i_DownloadFileStartingTime, long i_TotalBytesToReceive)
        {
            DownloadFileStartingTime = i_DownloadFileStartingTime;
            TotalBytesToReceive = i_TotalBytesToReceive;
            TotalMegaBytesToReceive = i_TotalBytesToReceive / 1024.0 / 1024.0;

            // If the time is changed while downloading the file, we need to update the average download rate
            SystemEvents.TimeChanged += SystemEvents_TimeChanged;
        }

        public void Dispose()
        {
            // Resources cleaning of the Event Handler that was added at the FirstProgressChanged function
            SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
        }

        public void UpdateProgress(long i_BytesReceived, int i_ProgressPercentage, long i_TotalBytesToReceive)
        {
            // Only the first call records the start time and total size. Totals passed on later
            // calls are ignored.
            if (FirstTimeProgressChanged)
            {
                FirstTimeProgressChanged = false;
                FirstProgressChanged(DateTime.Now, i_TotalBytesToReceive);
            }

            // This must run before BytesReceived is overwritten. The baseline becomes the previous
            // total, so only bytes arriving after the clock change count toward the restarted
            // window.
            if (TimeChangedWhileDownloading)
            {
                TimeChangedWhileDownloading = false;
                BytesReceivedSinceFirstTimeChange += (BytesReceived - BytesReceivedSinceFirstTimeChange);
                DownloadFileStartingTime = DateTime.Now;
            }

            BytesReceived = i_BytesReceived;
           
            long sizeSinceTimeChanged = i_BytesReceived - BytesReceivedSinceFirstTimeChange;
            double secondsSinceTimeChanged = (DateTime.Now - DownloadFileStartingTime).TotalSeconds;
            // KB per second over the current window, truncated to a whole number. For example,
            // 5,242,880 bytes in 10 s gives 5120 KB / 10 = 512. It stays 0 until some time has
            // elapsed.
            AverageDownloadRate = secondsSinceTimeChanged > 0 ? (int)(sizeSinceTimeChanged / 1024.0 / secondsSinceTimeChanged) : 0;
            ProgressPercentage = i_ProgressPercentage;
        }

        private void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            if (DateTime.Now != DownloadFileStartingTime)
            {
                // Time changed at the middle of the download
                // Flag this so not to devide the bytes by zero time - so the download rate will be calculted from the time that the time has changed
                TimeChangedWhileDownloading = true;
            }
        }
    }
}
