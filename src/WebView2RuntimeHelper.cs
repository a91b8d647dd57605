/*
 * Builds the WebView2 environment on first request with fixed DPI arguments, and tests for an
 * installed runtime by asking for its version.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using IxneVia.Client.CommonUtils.Logging;

namespace GarleTro
{
    // Shared WebView2 setup. One CoreWebView2Environment for every browser host.
    public static class WebView2RuntimeHelper
    {
        private static readonly ILogger _logger = LogHelper.GetLogger();
        private static readonly SemaphoreSlim _envLock = new SemaphoreSlim(1, 1);

        // Reason reported when the WebView2 runtime is not installed.
        public const string kReasonRuntimeNotInstalled = "runtime-not-installed";

        private static CoreWebView2Environment _sharedEnvironment;

        public static async Task<CoreWebView2Environment> GetSharedEnvironmentAsync()
        {
            // Skips the lock once the environment exists; the check is repeated inside the lock so
            // two first callers build only one environment.
            if (_sharedEnvironment != null)
                return _sharedEnvironment;

            // A SemaphoreSlim is used because a lock statement cannot contain an await.
            await _envLock.WaitAsync();
            try
            {
                if (_sharedEnvironment == null)
                {
                    var options = new CoreWebView2EnvironmentOptions
                    {
                        AdditionalBrowserArguments = "--high-dpi-support=1 --force-device-scale-factor=1"
                    };
                    // If creation throws, the field stays null and the next call tries again; the
                    // finally block still releases the semaphore.
                    _sharedEnvironment = await CoreWebView2Environment.CreateAsync(null, null, options);
                }
                return _sharedEnvironment;
            }
            finally
            {
                _envLock.Release();
            }
        }

        public static bool IsRuntimeInstalled()
        {
            try
            {
                // The version lookup throws when no runtime is found; that case and an empty
                // version string both give false.
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
