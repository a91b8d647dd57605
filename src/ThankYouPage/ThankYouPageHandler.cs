/*
 * Tries at most two ways to open the tagged URL and stops at the first that works. First it runs
 * the tagged browser name as an executable with the quoted URL. Then it uses the shared
 * default-browser launcher. So one run can report a failure for the tagged browser and then a
 * success for the default one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CommonUtils.SharedFramework.DefaultBrowser;

namespace GarleTro.ThankYouPage
{
    // Opens the thank-you page once the app was added to the installed client: in the tagged browser
    // when there is one, else (or when that fails) in the default browser. Each outcome reaches analytics.
    public class ThankYouPageHandler
    {
        /// <summary>
        /// This label goes to analytics in place of a browser name whenever the default browser is
        /// used, whether it succeeds or fails.
        /// </summary>
        private const string kDefaultBrowserName = "default";

        // Tag names whose executable has another name.
        private static readonly Dictionary<string, string> kBrowserExecutables =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "edge", "msedge" }
            };

        private static ILogger _logger = LogHelper.GetLogger();
        private readonly ThankYouPageParams _params;
        private readonly IIxneviaInstaller _ixneviaInstaller;

        public ThankYouPageHandler(ThankYouPageParams thankYouPageParams, IIxneviaInstaller ixneviaInstaller)
        {
            _params = thankYouPageParams;
            _ixneviaInstaller = ixneviaInstaller;
        }

        public void Run()
        {
            // Returns early when there is no URL, and sends no analytics event at all.
            if (string.IsNullOrEmpty(_params.Url))
            {
                _logger.LogInfo("No thank-you page was tagged - nothing to open");
                return;
            }

            if (!string.IsNullOrEmpty(_params.Browser))
            {
                if (OpenInTaggedBrowser())
                {
                    ReportOpened(_params.Browser);
                    return;
                }

                // A failure here does not end the run; it falls through to the default browser.
                _ixneviaInstaller.Analytics.FailedToOpenThankyouPage(_params.Browser);
            }

            if (OpenInDefaultBrowser())
            {
                ReportOpened(kDefaultBrowserName);
                return;
            }

            _ixneviaInstaller.Analytics.FailedToOpenThankyouPage(kDefaultBrowserName);
        }

        private bool OpenInTaggedBrowser()
        {
            string executable;
            // The lookup ignores case, so a tag of "Edge" runs msedge. Any other name, for example
            // "chrome", is run as given.
            if (!kBrowserExecutables.TryGetValue(_params.Browser, out executable))
            {
                executable = _params.Browser;
            }

            try
            {
                _logger.LogInfo($"Opening thank-you page {_params.Url} in {executable}");
                // The URL is wrapped in quotes so that spaces or ampersands in it reach the
                // browser as one argument.
                var startInfo = new ProcessStartInfo(executable, "\"" + _params.Url + "\"")
                {
                    UseShellExecute = true
                };
                // Process.Start returns null when no new process is started, hence the null check.
                // Any start without an exception counts as opened.
                Process.Start(startInfo)?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx($"Failed to open thank-you page in the tagged browser '{_params.Browser}'", ex);
                return false;
            }
        }

        private bool OpenInDefaultBrowser()
        {
            try
            {
                _logger.LogInfo($"Opening thank-you page {_params.Url} in the default browser");
                // The launcher's own true or false decides success, and a thrown exception also
                // counts as failure.
                return BrowserLauncher.Launch(_params.Url);
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("Failed to open thank-you page in the default browser", ex);
                return false;
            }
        }

        private void ReportOpened(string browser)
        {
            // A null ExtensionId becomes an empty string, so the analytics payload never holds a
            // null value.
            _ixneviaInstaller.Analytics.OpenThankyouPage(new Dictionary<string, string>
            {
                { "browser", browser },
                { "ext", _params.ExtensionId ?? string.Empty }
            });
        }
    }
}
