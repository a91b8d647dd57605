/*
 * Event data for a download update: the progress, the download state and a message.
 */
using System;
using GarleTro.Enums;

namespace GarleTro
{
    public class FileDownloadProgressEventArgs : EventArgs
    {
        public DownloadProgress FileDownloadProgress { get; set; }
        public eDownloadState DownloadState { get; set; }
        public string Message { get; set; }
    }
}
