/*
 * Runs the built installer end to end in a Sandbox, giving it arguments and a script of
 * page-driver steps, then checks its printed output, its log, the sandbox's API and browser logs,
 * and the files and registry values left under the sandbox's home. The ow-electron tests fetch
 * sampleapp-setup.exe from the sandbox server. That setup takes its app id from the part of its
 * file name before the first dash, so its install folder, its registry key and the per-app
 * configuration folder are all named sampleapp. The dock tests instead place the client executable
 * where the LocalMachine InstallFolder value points and read the command line it logs beside
 * itself.
 */
using System.IO;
using System.Linq;
using GarleTro.Enums;
using GarleTro.Tests.Support;
using Xunit;

namespace GarleTro.Tests
{
    // The ow-electron install (--zenlenexUrl) and the add-app-to-dock flow, run as a user runs GarleTro.exe.
    public class ElectronAndDockTests
    {
        /// <summary>
        /// The extensionid matches the sampleapp app id the setup derives from its file name; the
        /// channel and utm_source are what the written configuration is later checked for.
        /// </summary>
        private const string kAppTag = "tag:extensionid=sampleapp&channel=beta&utm_source=site";

        [Fact]
        public void ElectronInstall_DownloadsConfiguresRunsTheSetupWithItsSwitchesAndFinishingLaunchesTheApp()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.StartServer();
                string target = Path.Combine(sandbox.Root, "Sample App");
                // The recommended app's installer is a copy of the client executable, which
                // appends each command line it is started with to commandline.log in its own
                // folder; that file is how the test counts and reads the recommendation's runs.
                string criInstaller = Path.Combine(sandbox.Root, "Cri", "OtherAppSetup.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(criInstaller));
                File.Copy(Path.Combine(Sandbox.OutputDir, "Ixnevia.exe"), criInstaller);
                // The steps run in order: choose the folder, consent, save the consent strings,
                // start, wait, install, wait for success, then try the recommendation twice,
                // before and after selecting it, so the first InstallElectronCRI is expected to
                // start nothing.
                RunResult run = sandbox.Run(new[]
                {
                    "-apiurl", sandbox.ApiUrl, "--zenlenexUrl", sandbox.ApiUrl + "/files/sampleapp-setup.exe", "--app-name", "Sample App",
                    "--auto-close", "--silent-setup", "--install-for-all", "--run-setup-as-user", "--extra-setup-args", "/NCRC",
                    "--cri-installer-file", criInstaller, "--optout-cri", "--install-cri-silent", kAppTag
                }, new[]
                {
                    "control.SetGlobalParameters({\"targetDirectory\":\"" + target + "\"})", "control.UserConsentedToTerms()",
                    "control.SaveCmp(CMPSTR|ACSTR|true)", "control.Execute()", "wait:initialized", "control.Execute()",
                    "wait:installed_successfully", "control.InstallElectronCRI()", "control.SetInstallCriExtension(otherapp|true)",
                    "control.InstallElectronCRI()", "sleep:1500", "control.FinishInstall()"
                });

                Assert.Contains("CALL wait:installed_successfully => installed_successfully", run.Output);
                string[] states = { "initialized", "downloading_setup", "setup_ready_for_install", "installing", "setup_installed",
                    "post_installation", "installed_successfully" };
                InstallJobsTests.AssertStatesInOrder(run, states);

                // the setup came from the given URL, with the app's configuration written before it ran
                Assert.Contains("GET /files/sampleapp-setup.exe", sandbox.ApiLog);
                // The per-app configuration lives under the sandbox's home; in the regex the cmp
                // entry's cs is the percent-encoded pair cmp=CMPSTR&ac=ACSTR, its date must be a
                // positive integer, and channel and utm_source come from the tag.
                string config = Path.Combine(sandbox.Home, ".config", "ow-electron", "sampleapp");
                string json = Sandbox.ReadOrEmpty(Path.Combine(config, "ow-electron.json"));
                Assert.Matches("^\\{\"cmp\":\\{\"ts\":\"CMPSTR\",\"date\":[1-9][0-9]*,\"cs\":\"cmp%3DCMPSTR%26ac%3DACSTR\"\\}," +
                    "\"utmParams\":\\{\"utm_source\":\"site\"\\},\"channel\":\"beta\",\"optAd\":false\\}$", json);
                Assert.Equal("channel=beta", Sandbox.ReadOrEmpty(Path.Combine(config, "garletro.txt")).Trim());

                // the setup ran with the switches asked for, into the chosen folder, which the app's key records
                Assert.Equal("/S /allusers /currentuser /NCRC", Sandbox.ReadOrEmpty(Path.Combine(target, "setup.log")).Trim());
                // InstallLocation is stored as element text in the key's values file, hence the >
                // and < around the folder.
                Assert.Contains(">" + target + "<", ElectronKey(sandbox));

                // the recommendation opted out is installed only once selected: silently, told its origin and caller
                string[] criRuns = InstallJobsTests.WaitForFile(Path.Combine(sandbox.Root, "Cri", "commandline.log"))
                    .Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Exactly one line: the InstallElectronCRI call made before the app was selected
                // must not have started anything.
                Assert.Single(criRuns);
                // The start position is two integers, either of which may be negative, and the
                // caller pid is whatever process id the installer had.
                Assert.Matches("^--cri-origin sampleapp --caller-pid [0-9]+ --silent --start-pos -?[0-9]+,-?[0-9]+$", criRuns[0]);

                // --auto-close: finishing starts the app (its ShortcutName in its InstallLocation) and ends the installer
                Assert.Equal("True", Result(run, "control.FinishInstall()"));
                Assert.Equal(0, run.ExitCode);
                // The app is started without the installer waiting for it, so the test waits for
                // the log the started app writes before checking that it exists.
                InstallJobsTests.WaitForFile(Path.Combine(target, "commandline.log"));
                Assert.True(File.Exists(Path.Combine(target, "commandline.log")), run.ToString());
            }

            // each app's install directory is its own (this process's registry, keys of their own)
            string[] apps = { "test-" + System.Guid.NewGuid().ToString("N"), "test-" + System.Guid.NewGuid().ToString("N") };
            // These calls use this test process's own CurrentUser hive; random names keep them
            // clear of any other app's key, and the finally block removes them even when an
            // assertion fails.
            try
            {
                foreach (string app in apps)
                {
                    UpdaterService.CommonUpdaterMethods.InitIxneviaElectronRegistryKey(app, "/apps/" + app);
                    Assert.Equal("/apps/" + app, UpdaterService.CommonUpdaterMethods.GetElectronInstallDirectory(app));
                }
            }
            finally
            {
                foreach (string app in apps)
                {
                    // With false, a key that was never created doesn't make the cleanup throw.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\IxneviaElectron\" + app, false);
                }
            }
        }

        [Fact]
        public void ElectronSetupRules_TimeoutSanitizedSetupPathAndNoAutoRun()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // The copy is served under a name that decodes to sampleapp-setup (2).exe; its
                // part before the first dash is still sampleapp, so the setup treats it as the
                // same app.
                File.Copy(Path.Combine(sandbox.Files, "sampleapp-setup.exe"), Path.Combine(sandbox.Files, "sampleapp-setup%20(2).exe"));
                sandbox.StartServer();
                // the page's part: global parameters that change nothing (the default folder), then install
                string[] install = { "control.SetGlobalParameters({})", "control.Execute()", "wait:initialized", "control.Execute()" };

                // a setup that doesn't end within --setup-timeout (0 s) is a setup timeout
                RunResult timedOut = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl, "--zenlenexUrl", sandbox.ApiUrl + "/files/sampleapp-setup.exe",
                    "--setup-timeout", "0", kAppTag }, install.Concat(new[] { "script:GARLETRO_EVENT_ERROR", "window.Close()" }).ToArray());
                Assert.Contains("CALL script:GARLETRO_EVENT_ERROR => GARLETRO_EVENT_ERROR(" + (int)eInstallerErrorCode.SetupTimedoutError + ")", timedOut.Output);

                // --disable-setup-timeout wins; the setup is saved under its sanitized name; --disable-auto-run: finishing starts nothing
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl, "--zenlenexUrl", sandbox.ApiUrl + "/files/sampleapp-setup%20(2).exe",
                    "--setup-timeout", "0", "--disable-setup-timeout", "--sanitize-setup-path", "--disable-auto-run", "--auto-close", kAppTag },
                    install.Concat(new[] { "wait:installed_successfully", "control.FinishInstall()" }).ToArray());
                Assert.Contains("CALL wait:installed_successfully => installed_successfully", run.Output);
                // Sanitizing turns the decoded name sampleapp-setup (2).exe into
                // sampleapp-setup__2_.exe: the space and both parentheses each become an
                // underscore.
                Assert.True(File.Exists(Path.Combine(sandbox.Root, "tmp", "ow-electron", "sampleapp-setup__2_.exe")), run.ToString());
                Assert.Equal(0, run.ExitCode);
                // Local application data resolves to .local/share under the sandbox's home; no
                // commandline.log there means the installed app was never started, although
                // --auto-close was given.
                Assert.False(File.Exists(Path.Combine(sandbox.Home, ".local", "share", "Programs", "sampleapp", "commandline.log")), "the app was started");
            }
        }

        [Fact]
        public void ElectronSilentInstall_HiddenWindowIsDrivenToTheEndAndAFailureRevealsIt()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.StartServer();
                // Steps for the failing run: read visibility, read the reported error, give the
                // installer time to react, read visibility again, then start over and wait for
                // initialized before closing.
                string[] look = { "window.Visible", "script:GARLETRO_EVENT_ERROR", "sleep:1500", "window.Visible", "control.Execute()", "wait:initialized", "window.Close()" };

                // the default folder (no InstallLocation yet), silent setup, the app started, the installer ended
                RunResult run = sandbox.Run(new[] { "-silent", "-apiurl", sandbox.ApiUrl, "--zenlenexUrl", sandbox.ApiUrl + "/files/sampleapp-setup.exe",
                    "--app-name", "Sample App", kAppTag }, new[] { "window.Visible" });
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("CALL window.Visible => False", run.Output);
                string installed = Path.Combine(sandbox.Home, ".local", "share", "Programs", "sampleapp");
                // Just /S: none of the other setup switches were asked for, and with no
                // InstallLocation yet the setup used its default folder.
                Assert.Equal("/S", Sandbox.ReadOrEmpty(Path.Combine(installed, "setup.log")).Trim());
                Assert.Contains("\"silentInstall\":true", Sandbox.ReadOrEmpty(Path.Combine(sandbox.Home, ".config", "ow-electron", "sampleapp", "ow-electron.json")));
                InstallJobsTests.WaitForFile(Path.Combine(installed, "commandline.log"));
                Assert.True(File.Exists(Path.Combine(installed, "commandline.log")), run.ToString());
                Assert.Contains("Silent_Finish_InstalledSuccesfully", sandbox.ApiLog);

                // a setup that can't be downloaded: the hidden window is shown with the error
                RunResult failed = sandbox.Run(new[] { "-silent", "-apiurl", sandbox.ApiUrl, "--zenlenexUrl", sandbox.ApiUrl + "/files/missing-setup.exe", kAppTag }, look);
                // Results keeps both window.Visible answers in order: hidden before the failure,
                // shown after it.
                Assert.Equal(new[] { "False", "True" }, Results(failed, "window.Visible"));
                Assert.Contains("GARLETRO_EVENT_ERROR(" + (int)eInstallerErrorCode.DownloadFailed + ")", Result(failed, "script:GARLETRO_EVENT_ERROR"));
                // After the failure the shown window can start over and reach initialized again.
                Assert.Equal("initialized", Result(failed, "wait:initialized"));
            }
        }

        [Fact]
        public void AddAppToDock_LaunchesTheClientWaitsForItsWindowAndOpensTheThankYouPage()
        {
            using (var sandbox = new Sandbox())
            {
                // The client must be installed before the run; without it the installer shows its
                // install window instead, as the next test checks.
                string client = InstallClient(sandbox);
                sandbox.StartServer();
                const string thanks = "https://example.com/thanks?x=1";
                // No page steps are given; the tag carries the app, the browser and the escaped
                // thank-you URL.
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl,
                    "tag:extensionid=abcdefgh&browser=chrome&utm_source=site&thankyoupage=" + System.Uri.EscapeDataString(thanks) });

                Assert.True(run.ExitCode == 0, run.ToString());
                // The client is started without the installer waiting for it; its logged command
                // line installs and launches the tagged app and passes the utm parameters on.
                Assert.Contains("-installapp abcdefgh -launchapp abcdefgh -frominstaller -urlparams utm_source=site",
                    InstallJobsTests.WaitForFile(Path.Combine(client, "commandline.log")));
                // On this path the page is never loaded.
                Assert.DoesNotContain("web app loaded", run.Log);
                // no chrome here: the default browser opens it, and both outcomes reach the API
                Assert.Equal(thanks, sandbox.BrowserLog.Trim());
                Assert.Contains("\"name\":\"COUNTER_ID_OW_INSTALLER_UNABLE_TO_OPEN_THANKYOU_PAGE\",\"info\":\"chrome\"", sandbox.ApiLog);
                Assert.Contains("\"browser\":\"default\",\"ext\":\"abcdefgh\"", sandbox.ApiLog);

                // a tagged browser that is there opens it itself
                string browser = Path.Combine(sandbox.Root, "browser");
                // The tagged browser is a shell script that writes its arguments to browser.log in
                // the sandbox's home; it must be made executable before the installer can start
                // it.
                File.WriteAllText(browser, "#!/bin/sh\necho \"$@\" > \"$HOME/browser.log\"\n");
                System.Diagnostics.Process.Start("chmod", "+x \"" + browser + "\"").WaitForExit();
                RunResult tagged = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl,
                    "tag:extensionid=abcdefgh&thankyoupage=" + System.Uri.EscapeDataString(thanks) + "&browser=" + System.Uri.EscapeDataString(browser) });
                Assert.True(tagged.ExitCode == 0, tagged.ToString());
                Assert.Equal(thanks, InstallJobsTests.WaitForFile(Path.Combine(sandbox.Home, "browser.log")).Trim());
                Assert.Equal(thanks, sandbox.BrowserLog.Trim());
                Assert.Contains("\"browser\":\"" + browser + "\"", sandbox.ApiLog);
            }
        }

        [Fact]
        public void AddAppToDock_SkippedOrWithoutClient_ShowsTheInstallWindow()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.StartServer();
                string tag = "tag:extensionid=abcdefgh&thankyoupage=https%3A%2F%2Fexample.com%2Fthanks";
                string[] look = { "control.CurrentState", "window.Close()" };

                // Without an installed client the dock flow isn't taken, and the window sits idle
                // waiting for the page.
                RunResult noClient = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl, tag }, look);
                Assert.Contains("CALL control.CurrentState => idle", noClient.Output);

                string client = InstallClient(sandbox);
                // With the client present, -skipaddtodock alone keeps the flow from running: the
                // client isn't started and no browser opens.
                RunResult skipped = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl, "-skipaddtodock", tag }, look);
                Assert.Contains("CALL control.CurrentState => idle", skipped.Output);
                Assert.False(File.Exists(Path.Combine(client, "commandline.log")), "the client was started");
                Assert.Equal(string.Empty, sandbox.BrowserLog);
            }
        }

        /// <summary>
        /// Reads the sampleapp key from Mono's file-backed registry under the sandbox's home, where
        /// the key path is stored in lower case; a key that was never written reads as empty.
        /// </summary>
        private static string ElectronKey(Sandbox sandbox)
        {
            return Sandbox.ReadOrEmpty(Path.Combine(sandbox.Home, ".mono", "registry", "CurrentUser", "software", "ixneviaelectron", "sampleapp", "values.xml"));
        }

        // The client as its setup installs it, with the registry's InstallFolder pointing at it.
        private static string InstallClient(Sandbox sandbox)
        {
            // Three copies of the client under the names an installation holds, plus the
            // LocalMachine value that points the installer at them.
            string installed = Path.Combine(sandbox.Root, "Ixnevia");
            Directory.CreateDirectory(installed);
            foreach (string name in new[] { "Ixnevia.exe", "OverwolfLauncher.exe", "OWUninstaller.exe" })
            {
                File.Copy(Path.Combine(Sandbox.OutputDir, "Ixnevia.exe"), Path.Combine(installed, name));
            }

            sandbox.SetRegistryValue(@"LocalMachine\Software\Ixnevia", "InstallFolder", "string", installed);
            return installed;
        }

        private static string[] Results(RunResult run, string step)
        {
            // Keeps output lines of the form CALL step => answer and returns their answers in
            // order, each starting four characters after " => ", with any carriage return trimmed;
            // for example, "CALL window.Visible => False" gives False.
            return run.Output.Split('\n').Where(line => line.StartsWith("CALL " + step + " => "))
                .Select(line => line.Substring(line.IndexOf(" => ") + 4).TrimEnd('\r')).ToArray();
        }

        private static string Result(RunResult run, string step)
        {
            // The first answer, or, when the step never answered, a text naming the step followed
            // by the whole run, so a failing assertion shows what happened.
            return Results(run, step).FirstOrDefault() ?? "(no " + step + ")\n" + run;
        }
    }
}
