/*
 * Drives the installer through its failure paths in a Sandbox: each test starts GarleTro.exe with
 * arguments and page-driver steps, then reads the printed output, the installer logs and the API
 * log kept by the sandbox server. The API log grows across runs in one sandbox, so error events
 * are picked by their code and, where a code repeats, by their position. Exit codes are compared
 * against the error code masked to its low byte, the only part of an exit status that reaches the
 * parent process. The helpers at the end pull CALL answers, matching lines and substring counts
 * out of that text.
 */
using System.IO;
using System.Linq;
using GarleTro.Enums;
using GarleTro.installer_window.web_view;
using GarleTro.Tests.Support;
using Xunit;

namespace GarleTro.Tests
{
    // The failure paths, each run as a user meets it (GarleTro.exe, or the page driver doing the page's part),
    // against the stand-ins: what the page, the user and the API are told, and where the installer goes next.
    public class FailurePathsTests
    {
        [Fact]
        public void WebAppThatCannotLoad_ShowsTheNativeErrorBoxWithItsLinks_AndASilentElectronInstallExits20024()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.StartServer();
                // Setting this variable makes the WebView2 environment report that no runtime is
                // installed, so the page can't load and the native error box appears instead.
                sandbox.Variables["GARLETRO_WEBVIEW2_MISSING"] = "1";
                // forms lists the open forms; each click presses a button by its text, and the
                // close step dismisses the box so that Main can return.
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl }, new[]
                {
                    "forms", "click:Open Support Site", "click:Open Ixnevia Discord", "click:Download Ixnevia directly",
                    "close:StartApplicationErrorMessageBox"
                });

                string box = Result(run, "forms");
                // The box is listed with its title and as modal, and each button text appears
                // between bars.
                Assert.StartsWith("StartApplicationErrorMessageBox \"Error\" modal=True", box);
                Assert.Contains("| Open Support Site |", box);
                Assert.Contains("| Open Ixnevia Discord |", box);
                Assert.Contains("| Download Ixnevia directly |", box);
                Assert.Contains("MAIN RETURNED 0", run.Output);

                // The direct-download link is the setup that install info gives through -apiurl; each link click is reported.
                Assert.Contains("GET /installer/info?partnerId=0\n", sandbox.ApiLog);
                // This run's load failure is reported with the missing runtime as its reason.
                Assert.Contains("\"reason\":\"runtime-not-installed\"", ErrorEvent(sandbox, eInstallerErrorCode.InstallUnableToLoadWebView));
                Assert.Contains("\"link_name\":\"support\",\"link_address\":\"" + StartApplicationErrorMessageBox.kDefaultSupportArticle + "\"", sandbox.ApiLog);
                Assert.Contains("\"link_name\":\"discord\",\"link_address\":\"https://discord.com/invite/example\"", sandbox.ApiLog);
                Assert.Contains("\"link_name\":\"direct_install\",\"link_address\":\"" + sandbox.ApiUrl + "/files/IxneviaSetup.7z\"", sandbox.ApiLog);

                // A silent ow-electron install whose page is missing shows nothing: it reports and exits.
                sandbox.Variables.Remove("GARLETRO_WEBVIEW2_MISSING");
                // An empty folder given as -htmlapppath leaves the page nothing to navigate to, so
                // this failure carries a different reason than the first run's.
                string noApp = Path.Combine(sandbox.Root, "no-app");
                Directory.CreateDirectory(noApp);
                RunResult silent = sandbox.Run(new[]
                {
                    "-silent", "--zenlenexUrl", sandbox.ApiUrl + "/files/IxneviaSetup.exe", "-apiurl", sandbox.ApiUrl,
                    "-htmlapppath", noApp, "tag:extensionid=abcdefgh&appname=My%20App"
                });

                // Compared against the code's low byte, because the exit status keeps no more than
                // that.
                Assert.True(silent.ExitCode == ((int)eInstallerErrorCode.InstallUnableToLoadWebView & 0xFF), silent.ToString());
                // Index 1: the first event with this code came from the first run in this sandbox.
                string silentEvent = ErrorEvent(sandbox, eInstallerErrorCode.InstallUnableToLoadWebView, 1);
                Assert.Contains("\"reason\":\"navigation-failed\"", silentEvent);
                Assert.Contains("\"silentInstall\":\"true\"", silentEvent);

                // A manifest without the main window (index) is told apart in the log.
                Directory.CreateDirectory(Path.Combine(noApp, "app"));
                // The manifest names only a cmp window, so there is no index page; the exit code
                // is the same as with no manifest at all, and only the trace log tells the two
                // cases apart.
                File.WriteAllText(Path.Combine(noApp, "app", "manifest.json"), "{\"windows\":{\"cmp\":{\"file\":\"cmp.html\"}}}");
                RunResult noIndex = sandbox.Run(new[] { "-silent", "--zenlenexUrl", sandbox.ApiUrl + "/files/IxneviaSetup.exe", "-htmlapppath", noApp, "tag:extensionid=abcdefgh" });
                Assert.True(noIndex.ExitCode == ((int)eInstallerErrorCode.InstallUnableToLoadWebView & 0xFF), noIndex.ToString());
                Assert.Contains("Can't find |index| page", Sandbox.ReadOrEmpty(Path.Combine(sandbox.Root, "tmp", "ow-electron", "InstallerTrace.log")));
            }
        }

        [Fact]
        public void InstallInfoUnreachable_ReportsTheConnectionErrorAndRetryAsksAgain()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // nothing listens on port 1
                RunResult run = sandbox.Run(new[] { "-apiurl", "http://127.0.0.1:1" }, new[]
                {
                    "control.Execute()", "script:GARLETRO_EVENT_ERROR", "control.Execute({\"retry\":true})", "script:GARLETRO_EVENT_ERROR",
                    "control.CurrentState", "window.Close()"
                });

                string error = "GARLETRO_EVENT_ERROR(" + (int)eInstallerErrorCode.InstallInfoConnectionError + ")";
                const string kFound = "CALL script:GARLETRO_EVENT_ERROR => ";
                // Exactly two error answers, both carrying the connection error code, one for each
                // try.
                Assert.Equal(new[] { error, error }, Lines(run.Output, kFound).Select(l => l.Substring(kFound.Length)));
                Assert.Contains("CALL control.Execute({\"retry\":true}) => True", run.Output);
                Assert.Equal(2, Count(run.Log, "Install info request failed: http://127.0.0.1:1/installer/info"));
                // After the second failure the state is back to initializing, ready for another
                // retry.
                Assert.Equal("initializing", Result(run, "control.CurrentState"));
            }
        }

        [Fact]
        public void SetupDownloadErrors_ChecksumExtractionAndADownloadThatKeepsFailing_ReportTheirCodeAndGoBackToIdle()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.StartServer();
                // Plain text saved under a .7z name, so the download succeeds but extraction
                // fails.
                File.WriteAllText(Path.Combine(sandbox.Files, "broken.7z"), "not an archive");
                // Choose the folder, start, wait, install, then wait for the failed install to
                // return to idle, and close.
                string[] install =
                {
                    "control.SetGlobalParameters({\"targetDirectory\":\"" + Path.Combine(sandbox.Root, "Target") + "\"})",
                    "control.Execute()", "wait:initialized", "control.Execute()", "wait:idle", "window.Close()"
                };

                // Each case replaces the setup part of install info: checksums that don't match
                // the served setup, a URL to the file that can't be extracted, and a URL with
                // nothing behind it.
                var cases = new[]
                {
                    new { Info = "{\"md5\":\"0123\",\"sha1\":\"4567\"}", Error = eInstallerErrorCode.ChecksumError },
                    new { Info = "{\"url\":\"" + sandbox.ApiUrl + "/files/broken.7z\"}", Error = eInstallerErrorCode.SetupExtractError },
                    new { Info = "{\"url\":\"" + sandbox.ApiUrl + "/files/missing.7z\"}", Error = eInstallerErrorCode.DownloadFailed }
                };
                for (int i = 0; i < cases.Length; i++)
                {
                    File.WriteAllText(Path.Combine(sandbox.Files, "info.json"), "{\"setupVersionInfo\":" + cases[i].Info + "}");
                    RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl }, install);

                    // The error must be printed, and the change to idle must come after it, since
                    // the search for idle starts at the error's position.
                    int error = run.Output.IndexOf("SCRIPT GARLETRO_EVENT_ERROR(" + (int)cases[i].Error + ")");
                    Assert.True(error > 0 && run.Output.IndexOf("SCRIPT GARLETRO_EVENT_STATE_CHANGED(\"idle\")", error) > error, run.ToString());
                    // Each case has a different code, so the first event with that code belongs to
                    // this case's run; it records downloading_setup as the state at the failure.
                    Assert.Contains("\"state\":\"downloading_setup\"", ErrorEvent(sandbox, cases[i].Error));
                }

                // The failing download: three tries, then the alternative host, then the error.
                Assert.Equal(3, Count(sandbox.ApiLog, "GET /files/missing.7z\n"));
                Assert.Contains("Downloading http://setup.example/files/missing.7z", sandbox.InstallerLog);

                // A bundled app that can't be downloaded is its own failure: the download states left behind hear no more
                // downloads (the large game list's progress is told once a step).
                File.WriteAllText(Path.Combine(sandbox.Files, "big-gamelist.xml"), new string('x', 8 * 1024 * 1024));
                // The install info now names the large game list and one bundled app whose URL has
                // no file behind it.
                File.WriteAllText(Path.Combine(sandbox.Files, "info.json"), "{\"gameListUrl\":\"" + sandbox.ApiUrl + "/files/big-gamelist.xml\"," +
                    "\"bundledApps\":{\"gone\":{\"name\":\"gone\",\"version\":\"1.0\",\"url\":\"" + sandbox.ApiUrl + "/files/bundled/gone.exe\"}}}");
                RunResult bundled = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl },
                    install.Take(4).Concat(new[] { "wait:installed_successfully", "window.Close()" }).ToArray());
                string[] progress = Lines(bundled.Output, "SCRIPT GARLETRO_EVENT_CLIENT_DOWNLOAD_PROGRESS_CHANGED");
                // More than two progress lines, and none equal to the line before it: for lines A,
                // B, B the check at index 2 finds the repeat.
                Assert.True(progress.Length > 2 && !progress.Where((line, i) => i > 0 && line == progress[i - 1]).Any(), bundled.ToString());
                Assert.Contains("COUNTER_ID_GET_BUNDLED_APPS_DATA_FAILD", sandbox.ApiLog);
                // Only the bundled app's counter appears, so the game list itself downloaded.
                Assert.DoesNotContain("COUNTER_ID_GET_GAMELIST_DATA_FAILD", sandbox.ApiLog);

                // The setup can't be kept (a file stands where its folder goes): the installer ends with the fatal error.
                Directory.Delete(Path.Combine(sandbox.LocalAppData, "Setup"), true);
                // An empty file now stands where the Setup folder in local application data was,
                // so the downloaded setup has nowhere to be kept.
                File.WriteAllText(Path.Combine(sandbox.LocalAppData, "Setup"), string.Empty);
                // The long sleep keeps the step script running while the installer meets the fatal
                // error and exits on its own.
                RunResult unkept = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl }, install.Take(4).Concat(new[] { "sleep:20000" }).ToArray());
                Assert.True(unkept.ExitCode == ((int)eInstallerErrorCode.InstallationFatalError & 0xFF), unkept.ToString());
            }
        }

        [Fact]
        public void FailedSetup_IsReportedOnceWithItsCodeAndGoesBackToIdle_TheNextAttemptReusesTheDownloadedSetup_SilentExitsWithTheCode()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.StartServer();
                // a target under a file: the setup can't make it and exits non-zero
                string blocked = Path.Combine(sandbox.Root, "a-file", "Ixnevia");
                File.WriteAllText(Path.Combine(sandbox.Root, "a-file"), string.Empty);
                string target = Path.Combine(sandbox.Root, "Target");
                // Two attempts in one run: the blocked folder first, then, once back at idle, a
                // usable folder, where the install must succeed.
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl }, new[]
                {
                    "control.SetGlobalParameters({\"targetDirectory\":\"" + blocked + "\"})",
                    "control.Execute()", "wait:initialized", "control.Execute()", "wait:idle", "sleep:1000",
                    "control.SetGlobalParameters({\"targetDirectory\":\"" + target + "\"})",
                    "control.Execute()", "wait:initialized", "control.Execute()", "wait:installed_successfully", "window.Close()"
                });

                // One error for the whole run: the second attempt reported none.
                Assert.Equal(new[] { "SCRIPT GARLETRO_EVENT_ERROR(" + (int)eInstallerErrorCode.SetupFailureError + ")" },
                    Lines(run.Output, "SCRIPT GARLETRO_EVENT_ERROR"));
                Assert.Contains("\"state\":\"installing\"", ErrorEvent(sandbox, eInstallerErrorCode.SetupFailureError));
                // Single across the whole API log, since this is the first run in this sandbox.
                Assert.Single(Lines(sandbox.ApiLog, "POST /counters").Where(l => l.Contains("\"name\":\"eInstallerErrorEvent\"")));
                Assert.Contains("CALL wait:installed_successfully => installed_successfully", run.Output);
                Assert.True(File.Exists(Path.Combine(target, "Ixnevia.exe")));
                // One download for both attempts: the second installs the setup kept from the
                // first.
                Assert.Equal(1, Count(sandbox.ApiLog, "GET /files/IxneviaSetup.7z\n"));
                Assert.Contains("Installing setup up from saved location", run.Log);

                // An ow-electron setup that exits non-zero (the stand-in without /D=) has its own code.
                RunResult electron = sandbox.Run(new[]
                {
                    "-apiurl", sandbox.ApiUrl, "--zenlenexUrl", sandbox.ApiUrl + "/files/IxneviaSetup.exe", "tag:extensionid=abcdefgh&appname=My%20App"
                }, new[]
                {
                    "control.SetGlobalParameters({\"targetDirectory\":\"" + target + "\"})",
                    "control.Execute()", "wait:initialized", "control.Execute()", "wait:idle", "sleep:1000", "window.Close()"
                });
                Assert.Equal(new[] { "SCRIPT GARLETRO_EVENT_ERROR(" + (int)eInstallerErrorCode.SetupExitCodeError + ")" },
                    Lines(electron.Output, "SCRIPT GARLETRO_EVENT_ERROR"));
                Assert.Contains("\"state\":\"installing\"", ErrorEvent(sandbox, eInstallerErrorCode.SetupExitCodeError));

                // Without a window the failed setup ends the install with its code.
                sandbox.SetRegistryValue(@"LocalMachine\Software\Ixnevia", "InstallFolder", "string", blocked);
                RunResult silent = sandbox.Run(new[] { "-silent", "-apiurl", sandbox.ApiUrl });
                Assert.True(silent.ExitCode == ((int)eInstallerErrorCode.SetupFailureError & 0xFF), silent.ToString());
            }
        }

        [Fact]
        public void DotNetMissing_WithADotNetSetup_ReportsThePrerequisiteErrorAndRunsTheDotNetInstallerOnRequest()
        {
            // dotNetInstalled: false makes the sandbox look like a machine without .NET, and
            // info.json marks the setup as a .NET one.
            using (Sandbox sandbox = new Sandbox(dotNetInstalled: false))
            {
                File.WriteAllText(Path.Combine(sandbox.Files, "info.json"), "{\"setupVersionInfo\":{\"isDotNetSetup\":true}}");
                sandbox.StartServer();
                // After setup_installed the missing prerequisite is reported; the page then asks
                // for the .NET installer, and the run waits until idle.
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl }, new[]
                {
                    "control.SetGlobalParameters({\"targetDirectory\":\"" + Path.Combine(sandbox.Root, "Target") + "\"})",
                    "control.Execute()", "wait:initialized", "control.Execute()", "wait:setup_installed", "sleep:1000",
                    "control.Execute({\"runDotNetInstaller\":true})", "wait:idle", "window.Close()"
                });

                int missing = run.Output.IndexOf("SCRIPT GARLETRO_EVENT_ERROR(" + (int)eInstallerErrorCode.DotNetPrerequisitesError + ")");
                int dotNet = run.Output.IndexOf("SCRIPT GARLETRO_EVENT_STATE_CHANGED(\"installing_dotnet\")");
                // Three events in order: setup_installed, then the prerequisite error, then
                // installing_dotnet.
                Assert.True(missing > run.Output.IndexOf("SCRIPT GARLETRO_EVENT_STATE_CHANGED(\"setup_installed\")") && dotNet > missing, run.ToString());
                Assert.Contains("CALL control.Execute({\"runDotNetInstaller\":true}) => True", run.Output);
                Assert.Contains("\"name\":\"eIxneviaAnalytics_DotNetMissing\"", sandbox.ApiLog);
            }
        }

        [Fact]
        public void SecondInstaller_WhileOneRuns_ShowsTheAnotherInstanceMessage()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.StartServer();
                // Mono's named mutexes are per process: the driver holds the installers' mutex as another installer would.
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl }, new[]
                {
                    "mutex:IxneviaInstaller", "async:utils.InstallerAlreadyRunning", "close:MessageBoxForm", "sleep:500", "window.Close()"
                });

                Assert.Contains("CALL close:MessageBoxForm => closing Ixnevia Installer", run.Output);
                // The async check completes only after the message box is closed, and it answers
                // True.
                Assert.Contains("DONE utils.InstallerAlreadyRunning => True", run.Output);
                Assert.Contains("Another instance of Ixnevia Installer is running. Please close it and try again.", run.Log);
            }
        }

        [Fact]
        public void SimulatedCrash_IsLoggedReportedAndEndsWithTheFatalErrorCode()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.StartServer();
                // -SimulateCrash makes the installer throw an unhandled test exception; the long
                // sleep keeps the step script running until the installer ends with the fatal
                // code.
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl, "-SimulateCrash" }, new[] { "control.Execute()", "wait:initialized", "sleep:20000" });

                Assert.True(run.ExitCode == ((int)eInstallerErrorCode.InstallationFatalError & 0xFF), run.ToString());
                // The console line carries the full code, while the exit status carries only its
                // low byte.
                Assert.Contains("Overwolf-" + (int)eInstallerErrorCode.InstallationFatalError + ": Fatal Installation error", run.Output);
                Assert.Contains("Unhandled Appdomain exception caught System.Exception:  Test unhandled exception", run.Log);
                Assert.Contains("\"name\":\"Installer_Handled_Exception\"", sandbox.ApiLog);
            }
        }

        /// <summary>
        /// Single: the step must have answered exactly once, or the lookup throws.
        /// </summary>
        private static string Result(RunResult run, string step) =>
            Lines(run.Output, "CALL " + step + " => ").Single().Substring(("CALL " + step + " => ").Length);

        // The API's nth error event with that code.
        private static string ErrorEvent(Sandbox sandbox, eInstallerErrorCode code, int nth = 0) =>
            Lines(sandbox.ApiLog, "POST /counters").Where(l => l.Contains("\"name\":\"eInstallerErrorEvent\"") && l.Contains("\"value\":" + (int)code + ".0,")).ElementAt(nth);

        /// <summary>
        /// Splits on \n and trims a trailing \r from each line, so Windows line ends don't spoil
        /// the StartsWith match or the returned text.
        /// </summary>
        private static string[] Lines(string text, string start) =>
            text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith(start)).ToArray();

        /// <summary>
        /// Counts non-overlapping occurrences from how much the text shrinks when they are removed:
        /// for text abab and part ab, (4 - 0) / 2 = 2. part must not be empty, as its length is the
        /// divisor.
        /// </summary>
        private static int Count(string text, string part) => (text.Length - text.Replace(part, string.Empty).Length) / part.Length;
    }
}
