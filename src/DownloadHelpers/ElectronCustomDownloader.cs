/*
 * Reuses the setup download flow but replaces post-processing: it skips extraction and checksum
 * checks, reports FinishedSuccessfully and moves the installer to its next state. Because it
 * offers no alternative URI, a failed or cancelled download only retries on the same URL and then
 * ends in the error state.
 */
using System;
using System.Threading.Tasks;
using IxneVia.Client.CommonUtils.Logging;
using GarleTro.Enums;

namespace GarleTro.DownloadHelpers
{
    public class ElectronCustomDownloader : DownloadSetupHelper
    {
        private static readonly ILogger _logger = LogHelper.GetLogger();

        public ElectronCustomDownloader(IIxneviaInstaller installer, eInstallerState nextSate) : base(installer, nextSate, true)
        {
        }

        internal void PostProcessDownloadForTesting()
        {
            // Runs post-processing on the thread pool after a 2 s wait, without any download.
            Task.Run(() =>
            {
                System.Threading.Thread.Sleep(2000);
                PostProcessDownload();
            });
           
        }

        protected override void PostProcessDownload()
        {
            onFileDownloadProgressChanged(new FileDownloadProgressEventArgs
            { FileDownloadProgress = FileDownloadProgress, DownloadState = eDownloadState.FinishedSuccessfully });
            OwningInstaller.InstallerState = NextState;
        }

        protected override bool RestartStalledDownloadWhenSilent => false;

        protected override Uri GetAlternativeSetupUri(Uri setupUri)
        {
            //no alternative for electron
            return null;
        }

        public override void Dispose()
        {
            base.Dispose();
            DisposeEvents();
        }
    }
}
