/*
 * Drives the installer's page-facing objects end to end. Each test builds a Sandbox and sometimes
 * writes info.json into its served files or installs a client. It then starts the local API server
 * and calls sandbox.Run with command-line arguments and a list of driver steps. The run's Output
 * holds "CALL step => result" lines, which Results and Result pick out in step order, while the
 * server's ApiLog and the files written under the sandbox's folders show what reached the API and
 * the disk. StartServer comes before Run in every test, because the runs point -apiurl or
 * --zenlenexUrl at sandbox.ApiUrl.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarleTro.Enums;
using GarleTro.Tests.Support;
using Xunit;

namespace GarleTro.Tests
{
    // The page's host objects (window, information, utils, control, analytics), called through the page driver
    // as the web app calls them in a GarleTro run, against the stand-ins.
    public class HostObjectsTests
    {
        /// <summary>
        /// Driver step prefix that sets the page's reply to the close query; the tests append false
        /// or true and follow it with a close step, so after false the window stays open and after
        /// true it closes.
        /// </summary>
        private const string kQueryClose = "answer:GARLETRO_EVENT_QUERY_CLOSE_WINDOW=";

        [Fact]
        public void Window_HidesShowsOpensManifestWindowsWithParametersAndClosingAsksThePage()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.StartServer();
                // Steps prefixed async: run without waiting and report a DONE line later, and
                // steps prefixed 1: go to the window opened from the page; a plain window.Visible
                // step never matches a 1:window.Visible line, since Results compares from the
                // start of "CALL ".
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl }, new[]
                {
                    "window.Hide()", "window.Visible", "window.Show()", "window.Visible",
                    "window.OpenWindow(index)", "window.OpenWindow(nosuch)", "forms",
                    "async:window.OpenWindowWithParameters(cmp|lang=de&from=index)", "1:window.Visible", "forms",
                    "1:window.Close()", "sleep:500",
                    kQueryClose + "false", "close", "sleep:1000", "window.Visible",
                    kQueryClose + "true", "close"
                });

                // The three plain Visible reads are False after Hide, True after Show, and True
                // after the page answered false to a close, which shows the refused close left the
                // window shown.
                Assert.Equal(new[] { "False", "True", "True" }, Results(run, "window.Visible"));
                // OpenWindow refuses the main window's own name and a name the manifest lacks;
                // both are only logged, and neither adds a form to the listing.
                Assert.Contains("Tried to open main window with OpenWindow()", run.Log);
                Assert.Contains("Tried to open missing window nosuch", run.Log);
                // Each forms step lists the open forms: forms[0] is taken before any second window
                // exists, and devtools is False because this run has no --enable-devtools.
                string[] forms = Results(run, "forms");
                Assert.DoesNotContain("modal=True", forms[0]);
                Assert.EndsWith(" devtools=False", forms[0]);
                Assert.Contains("InstallerWindowWebView \"\" modal=True file://", forms[1]);
                // The text before | names the page and the rest becomes its query string, so
                // cmp|lang=de&from=index opens app/cmp.html?lang=de&from=index in a modal web
                // view.
                Assert.Contains("/app/cmp.html?lang=de&from=index devtools=False", forms[1]);
                Assert.Equal("True", Results(run, "1:window.Visible").Single());
                // The async call reports its end as a DONE line rather than a CALL line, so its
                // presence shows the call finished within the run.
                Assert.Contains("DONE window.OpenWindowWithParameters(cmp|lang=de&from=index) => ", run.Output);

                // The page said no, then yes: asked twice, closed once, the exit reported.
                Assert.Equal(2, Count(run.Output, "SCRIPT GARLETRO_EVENT_QUERY_CLOSE_WINDOW()"));
                // A clean exit code, and the API saw the cancel-before-download finish counter for
                // a close made before any download.
                Assert.Contains("MAIN RETURNED 0", run.Output);
                Assert.Contains("\"name\":\"Manual_Finish_CancelBeforDownload\"", sandbox.ApiLog);
            }
        }

        [Fact]
        public void ClosingTheWindow_IsRefusedWhileTheSetupRunsAndNeedsNoQuestionOnceInstalled()
        {
            using (var sandbox = new Sandbox())
            {
                // setup_installed waits until the states' expected times (ms) have passed since the download started.
                File.WriteAllText(Path.Combine(sandbox.Files, "info.json"), "{\"stateTimes\":{\"downloading_setup\":8000}}");
                sandbox.StartServer();
                string target = Path.Combine(sandbox.Root, "Target");
                // The first Execute brings the state to initialized and the second starts the
                // setup into target. With downloading_setup at 8000 ms, the close and the checks
                // 700 ms later fall while the state is still setup_installed.
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl }, new[]
                {
                    "control.SetGlobalParameters({\"targetDirectory\":\"" + target + "\"})",
                    "control.Execute()", "wait:initialized", "control.Execute()", "wait:setup_installed",
                    "close", "sleep:700", "window.Visible", "control.CurrentState",
                    "wait:installed_successfully", kQueryClose + "false", "close"
                });

                Assert.Equal("True", Results(run, "window.Visible").Single());
                Assert.Equal("setup_installed", Results(run, "control.CurrentState").Single());
                // No close query was scripted at all: the refused close did not ask the page, and
                // neither did the close after installed_successfully, so the false answer given
                // before it had no effect.
                Assert.DoesNotContain("SCRIPT GARLETRO_EVENT_QUERY_CLOSE_WINDOW", run.Output);
                Assert.Contains("MAIN RETURNED 0", run.Output);
                Assert.Contains("\"name\":\"Manual_Finish_InstalledSuccesfully\"", sandbox.ApiLog);
            }
        }

        [Fact]
        public void Information_GivesTheInstallationTheLanguageTheTagTheOptionsAndTheInstallInfo()
        {
            using (var sandbox = new Sandbox())
            {
                // Installed client, no tag: the culture's language (a four-letter one), default links, install info's data.
                string installed = InstallClient(sandbox);
                // The served stateTimes, experiments and recommendations only reach the page once
                // Execute has fetched the installer info, which is why StateTimes is read both
                // before and after initialized.
                File.WriteAllText(Path.Combine(sandbox.Files, "info.json"), "{\"stateTimes\":{\"downloading_setup\":1500}," +
                    "\"experiments\":{\"exp1\":\"B\"},\"contentRecommendations\":[{\"extension_id\":\"recapp1\",\"name\":\"Rec One\"}]}");
                sandbox.StartServer();
                // The language comes from LANG here because no tag is given: zh_TW.UTF-8 drops the
                // encoding and becomes lower-case zh-tw with a dash.
                sandbox.Variables["LANG"] = "zh_TW.UTF-8";
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl, "--troubleshoot-url", "https://help.example/t", "--discord-url", "https://chat.example/d",
                    "--disable-ow-shortcut-ui", "--enable-devtools" }, new[]
                {
                    "forms", "information.Language", "information.InstallationTargetDirectory", "information.AlreadyInstalled",
                    "information.PartnerId", "information.UIElementOptions", "information.GetLinksUrls()",
                    "information.GetUrlForNotificationLink(troubleshoot_url)", "information.GetUrlForNotificationLink(discord_url)",
                    "information.IsZenleNex", "information.IsCriOrigin", "information.StateTimes", "information.IsOSVersionSupported",
                    "control.Execute()", "wait:initialized",
                    "information.StateTimes", "information.Experiements", "information.ContentRecommendations", "window.Close()"
                });

                // The region is kept for this language, unlike a two-letter result.
                Assert.Equal("zh-tw", Result(run, "information.Language"));
                Assert.Equal(installed, Result(run, "information.InstallationTargetDirectory"));
                Assert.Equal("True", Result(run, "information.AlreadyInstalled"));
                // Without a tag the partner id is 0.
                Assert.Equal("0", Result(run, "information.PartnerId"));
                Assert.Contains("\"isChangeLocationAvailable\":true", Result(run, "information.UIElementOptions"));
                Assert.Contains("\"isAppMenuShortcutAvailable\":false", Result(run, "information.UIElementOptions"));
                Assert.Contains("{\"isInstallAppInDesktopAvailable\":true,\"isIxneviaIconInDesktopAvailable\":false,", Result(run, "information.UIElementOptions"));
                // The --enable-devtools argument shows in the forms listing as devtools=True.
                Assert.EndsWith(" devtools=True", Result(run, "forms"));
                // With no --eula-url or --privacy-url the default legal links are returned.
                Assert.Equal("{\"eula\":\"https://legal.example/terms\",\"privacy\":\"https://legal.example/privacy\"}", Result(run, "information.GetLinksUrls()"));
                // GetUrlForNotificationLink returns the URL given on the command line for that
                // link name, unchanged.
                Assert.Equal("https://help.example/t", Result(run, "information.GetUrlForNotificationLink(troubleshoot_url)"));
                Assert.Equal("https://chat.example/d", Result(run, "information.GetUrlForNotificationLink(discord_url)"));
                Assert.Equal(new[] { "False", "False" }, new[] { Result(run, "information.IsZenleNex"), Result(run, "information.IsCriOrigin") });
                // supported is Windows 10 or later, which this host is not
                Assert.Equal("False", Result(run, "information.IsOSVersionSupported"));
                // StateTimes is empty before initialization; after it, the served integer 1500
                // comes back as 1500.0, a floating-point number.
                Assert.Equal(new[] { "", "{\"downloading_setup\":1500.0}" }, Results(run, "information.StateTimes"));
                Assert.Equal("{\"exp1\":\"B\"}", Result(run, "information.Experiements"));
                // The served extension_id reappears under the key ExtensionId, in indented form
                // with ": " between key and value.
                Assert.Contains("\"ExtensionId\": \"recapp1\"", Result(run, "information.ContentRecommendations"));

                // ow-electron, tagged, from a recommendation, with its own links and UI options.
                sandbox.Variables["LANG"] = "pt_BR.UTF-8";
                // The tag's language=fr wins over LANG pt_BR, and appname's %20 is decoded, so
                // ProductName reads My App.
                RunResult electron = sandbox.Run(new[] { "--zenlenexUrl", sandbox.ApiUrl + "/files/MyAppSetup.exe",
                    "tag:language=fr&partnerid=12&channel=beta&extensionid=myapp&appname=My%20App", "--cri-origin", "hostapp",
                    "--eula-url", "https://legal.example/my-eula", "--privacy-url", "https://legal.example/my-privacy",
                    "--disable-change-location", "--enable-app-menu-shortcut-ui" }, new[]
                {
                    "information.Language", "information.PartnerId", "information.Channel", "information.ProductName",
                    "information.UIElementOptions", "information.GetLinksUrls()", "information.GetUrlForNotificationLink(troubleshoot_url)",
                    "information.GetUrlForNotificationLink(direct_download_url)", "information.IsZenleNex", "information.IsCriOrigin", "window.Close()"
                });

                Assert.Equal(new[] { "fr", "12", "beta", "My App" }, new[] { "Language", "PartnerId", "Channel", "ProductName" }
                    .Select(name => Result(electron, "information." + name)));
                // --disable-change-location and --enable-app-menu-shortcut-ui flip the two options
                // the first run showed the other way round.
                Assert.Contains("\"isChangeLocationAvailable\":false", Result(electron, "information.UIElementOptions"));
                Assert.Contains("\"isAppMenuShortcutAvailable\":true", Result(electron, "information.UIElementOptions"));
                Assert.Equal("{\"eula\":\"https://legal.example/my-eula\",\"privacy\":\"https://legal.example/my-privacy\"}", Result(electron, "information.GetLinksUrls()"));
                // Without --troubleshoot-url this run's troubleshooting link points to an
                // electron-installer-troubleshooting page.
                Assert.Contains("electron-installer-troubleshooting", Result(electron, "information.GetUrlForNotificationLink(troubleshoot_url)"));
                // direct_download_url gives back the --zenlenexUrl value as it was passed.
                Assert.Equal(sandbox.ApiUrl + "/files/MyAppSetup.exe", Result(electron, "information.GetUrlForNotificationLink(direct_download_url)"));
                // --zenlenexUrl makes IsZenleNex True, and --cri-origin makes IsCriOrigin True.
                Assert.Equal(new[] { "True", "True" }, new[] { Result(electron, "information.IsZenleNex"), Result(electron, "information.IsCriOrigin") });
            }
        }

        [Fact]
        public void Utils_FolderPickerRefusesOneDriveBrowserOpensFilesOnlyFromTheApp()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.StartServer();
                // The OneDrive variable points here, so a folder under it is refused.
                string oneDriveRoot = Path.Combine(sandbox.Root, "Cloud Files");
                // This folder is not under the OneDrive variable, but its parent's name starts
                // with "OneDrive - ", and it is refused as well.
                string named = Path.Combine(sandbox.Root, "OneDrive - Contoso", "Games");
                string good = Path.Combine(sandbox.Root, "Games");
                sandbox.Variables["OneDrive"] = oneDriveRoot;
                string picker = "utils.OpenSelectFolderPicker(Choose where to install Ixnevia)";
                // Each folder: step answers the open picker. The two refused folders each raise a
                // message box that close:MessageBoxForm dismisses before the next folder is tried,
                // and the third folder is accepted and returned.
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl }, new[]
                {
                    "async:" + picker, "forms",
                    "folder:" + Path.Combine(oneDriveRoot, "Games"), "close:MessageBoxForm",
                    "folder:" + named, "close:MessageBoxForm",
                    "folder:" + good, "sleep:500",
                    "utils.OpenDefaultBrowser(https://example.com/help?a=1&b=2)",
                    "utils.GetFileContent(cmp.html)", "utils.GetFileContent(../GarleTro.exe.config)",
                    "utils.GetFileContent(" + Path.Combine(Sandbox.OutputDir, "app", "..", "GarleTro.exe.config") + ")",
                    "utils.InstallerAlreadyRunning", "window.Close()"
                });

                Assert.Contains("DialogForm \"Browse For Folder\" modal=True", Result(run, "forms"));
                Assert.Contains("Choose where to install Ixnevia", Result(run, "forms"));
                // One log line for each refused folder, the variable-based one and the name-based
                // one.
                Assert.Equal(2, Count(run.Log, "Rejected OneDrive install folder"));
                Assert.Equal(new[] { "closing Ixnevia Installer", "closing Ixnevia Installer" }, Results(run, "close:MessageBoxForm"));
                // The trailing "\n" pins the DONE result to exactly the accepted path, with
                // nothing after it.
                Assert.Contains("DONE " + picker + " => " + good + "\n", run.Output);

                Assert.Equal("True", Result(run, "utils.OpenDefaultBrowser(https://example.com/help?a=1&b=2)"));
                // The URL reaches xdg-open unchanged, with its query string and ampersands intact.
                Assert.Equal("https://example.com/help?a=1&b=2", InstallJobsTests.WaitForFile(Path.Combine(sandbox.Home, "xdg-open.log")).Trim());
                Assert.Contains("Privacy settings", Result(run, "utils.GetFileContent(cmp.html)"));
                // Results returns three values here, the first being cmp.html's content; the
                // relative ../ path and the absolute path that climbs out of app both read as
                // empty.
                Assert.Equal(new[] { "", "" }, Results(run, "utils.GetFileContent(").Skip(1));
                // False because no other installer is running during the test.
                Assert.Equal("False", Result(run, "utils.InstallerAlreadyRunning"));
                Assert.Contains("MAIN RETURNED 0", run.Output);
            }
        }

        [Fact]
        public void Control_StateLanguageRecommendationsConsentCmpPrivacyAndFinishing()
        {
            using (var sandbox = new Sandbox())
            {
                string installed = InstallClient(sandbox);
                File.WriteAllText(Path.Combine(sandbox.Files, "info.json"), "{\"experiments\":{\"exp1\":\"B\"},\"contentRecommendations\":" +
                    "[{\"extension_id\":\"recapp1\",\"name\":\"Rec One\"},{\"extension_id\":\"recapp2\",\"name\":\"Rec Two\"}]}");
                sandbox.StartServer();
                // The tag's utm_source and utm_campaign feed the URL-params event, and
                // --auto-close lets FinishInstall end the run.
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl, "--auto-close", "tag:utm_source=site&utm_campaign=spring" }, new[]
                {
                    "control.CurrentState", "control.Reset()", "control.SelectedLanguage=de", "control.SelectedLanguage",
                    "control.Execute()", "wait:initialized", "control.Execute()", "control.SetGlobalParameters({bad)",
                    "control.Reset()", "control.Execute({\"retry\":true})", "wait:initialized",
                    "control.GetInstallCriExtensions()", "control.SetInstallCriExtension(recapp1|true)", "control.SetInstallCriExtension(recapp1|true)",
                    "control.SetInstallCriExtension(other|true)", "control.SetInstallCriExtension(recapp2|true)",
                    "control.SetInstallCriExtension(recapp2|false)", "control.GetInstallCriExtensions()",
                    "control.UserConsentedToTerms()", "control.SaveCmp(CMPSTR|ACSTR|true)", "control.GetCmp()",
                    "control.UserAcceptedPrivacyPolicy()", "control.UserAcceptedPrivacyPolicy()", "control.PrepareDirectDownload(false)",
                    "control.DownloadHostBlocked()", "async:control.AppDisplayFailed(blank page)", "forms", "close:StartApplicationErrorMessageBox",
                    "sleep:500", "control.FinishInstall()"
                });

                // The trailing space in "control.SelectedLanguage " matches only the getter's
                // "CALL control.SelectedLanguage => de" line, not the setter step
                // "control.SelectedLanguage=de".
                Assert.Equal(new[] { "idle", "False", "de" }, new[] { Result(run, "control.CurrentState"), Result(run, "control.Reset()"), Result(run, "control.SelectedLanguage ") });
                // Two info requests carry language=de, one from the first Execute and one from the
                // retried Execute after Reset.
                Assert.Equal(2, Count(sandbox.ApiLog, "GET /installer/info?partnerId=0&language=de&"));
                // The second Execute runs with no global parameters set, so the page is told
                // MissingGlobalParams. The malformed JSON that follows is rejected with False.
                Assert.Contains("SCRIPT GARLETRO_EVENT_ERROR(" + (int)eInstallerErrorCode.MissingGlobalParams + ")", run.Output);
                Assert.Equal("False", Result(run, "control.SetGlobalParameters({bad)"));
                // Reset returns False while idle and True after the failed setup attempt, which is
                // what lets the retry run.
                Assert.Equal(new[] { "False", "True" }, Results(run, "control.Reset()"));
                // recapp1 is accepted once, and repeating it returns False. other is not among the
                // served recommendations and returns False. recapp2 is accepted and then removed,
                // so the list ends as only recapp1.
                Assert.Equal(new[] { "True", "False", "False", "True", "True" }, Results(run, "control.SetInstallCriExtension("));
                Assert.Equal(new[] { "[]", "[\"recapp1\"]" }, Results(run, "control.GetInstallCriExtensions()"));
                Assert.Equal("{\"cmp\":\"CMPSTR\",\"ac\":\"ACSTR\"}", Result(run, "control.GetCmp()"));
                // The URL-params event is sent once although Execute ran twice, and medium is
                // empty because the tag has no utm_medium.
                Assert.Equal(1, Count(sandbox.ApiLog, "\"name\":\"eInstallerURLParams\""));
                Assert.Contains("\"source\":\"site\",\"campaign\":\"spring\",\"medium\":\"\"", Line(sandbox.ApiLog, "eInstallerURLParams"));

                // What the client reads on its first run: consent, CMP, the recommendation chosen, bundled apps to download directly.
                string firstRun = InstallJobsTests.WaitForFile(Path.Combine(sandbox.LocalAppData, "InstallerFirstRun.xml")).Replace("\r\n", "\n");
                Assert.DoesNotContain("<UserConsentTime>0<", firstRun);
                // SaveCmp's third field, true, is written as DisableAdOpt, next to the two CMP
                // strings.
                Assert.Contains("<Cmp>CMPSTR</Cmp>\n  <Ac>ACSTR</Ac>\n  <DisableAdOpt>true</DisableAdOpt>", firstRun);
                Assert.Contains("<App id=\"sample-app\" name=\"sample-app\" version=\"1.0\" file=\"\" directDownload=\"true\" />", firstRun);
                Assert.Contains("<RecommendedApps>\n    <App id=\"recapp1\" />\n  </RecommendedApps>", firstRun);

                Assert.Equal("False", Result(run, "control.DownloadHostBlocked()"));
                Assert.Contains("StartApplicationErrorMessageBox \"Error\" modal=True OK | Open Ixnevia Discord | Open Support Site", Result(run, "forms"));
                // The error event carries AppDisplayFailed's reason and the state it was raised
                // in; the code appears as a floating-point value, hence the ".0" appended.
                Assert.Contains("\"reason\":\"blank page\",\"state\":\"initialized\"", Line(sandbox.ApiLog, "eInstallerErrorEvent", "\"value\":" + (int)eInstallerErrorCode.WebappRenderError + ".0"));
                Assert.Contains("DONE control.AppDisplayFailed(blank page) => ", run.Output);

                // --auto-close: finishing launches the client and ends the installer.
                Assert.Equal("True", Result(run, "control.FinishInstall()"));
                // FinishInstall launched the registered client with -frominstaller, and the exit
                // code is 0.
                Assert.Contains("-frominstaller", InstallJobsTests.WaitForFile(Path.Combine(installed, "commandline.log")));
                Assert.Equal(0, run.ExitCode);

                // ow-electron opened from a recommendation: its host is checked, finishing doesn't close, its own recommendation can be opted out.
                string criInstaller = Path.Combine(sandbox.Root, "Cri", "CriSetup.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(criInstaller));
                File.Copy(Path.Combine(Sandbox.OutputDir, "Ixnevia.exe"), criInstaller);
                RunResult electron = sandbox.Run(new[] { "--zenlenexUrl", sandbox.ApiUrl + "/files/MyAppSetup.exe", "-apiurl", sandbox.ApiUrl,
                    "tag:extensionid=myapp&appname=My%20App", "--auto-close", "--cri-origin", "hostapp", "--cri-installer-file", criInstaller, "--start-pos", "120,80" }, new[]
                {
                    "control.DownloadHostBlocked()", "control.FinishInstall()",
                    "control.SetInstallCriExtension(hostapp|false)", "control.InstallElectronCRI()", "sleep:1500",
                    "control.SetInstallCriExtension(hostapp|true)", "control.SetInstallCriExtension(hostapp|true)", "control.InstallElectronCRI()",
                    "sleep:1500", "window.Visible", "window.Close()"
                });

                // Under --cri-origin the download host counts as blocked, and FinishInstall
                // returns False and does not end the run.
                Assert.Equal(new[] { "True", "False" }, new[] { Result(electron, "control.DownloadHostBlocked()"), Result(electron, "control.FinishInstall()") });
                // Opting out of hostapp and opting in again each return True, while a repeated
                // opt-in returns False.
                Assert.Equal(new[] { "True", "True", "False" }, Results(electron, "control.SetInstallCriExtension("));
                string criCommandLine = InstallJobsTests.WaitForFile(Path.Combine(sandbox.Root, "Cri", "commandline.log"));
                // --start-pos: this window opened there, and the recommendation's installer takes its place
                Assert.Matches("^--cri-origin myapp --caller-pid [0-9]+ --start-pos 120,80\\s*$", criCommandLine);
                // The window is hidden once the recommendation's installer has been started.
                Assert.Equal("False", Result(electron, "window.Visible"));
            }
        }

        [Fact]
        public void Analytics_EachPageCallReachesTheApiWithTheCommonParams()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.StartServer();
                // Each key is a page call, with its arguments separated by |, and each value is
                // the event name that call must produce in the API log.
                var calls = new Dictionary<string, string>
                {
                    { "SettingsClicked()", "eIxneviaAnalytics_InstallerSettingsClickedEvent" },
                    { "NextClicked(summary)", "eIxneviaAnalytics_InstallSummeryWindowNextEvent" },
                    { "LanguageChanged(de)", "eIxneviaAnalytics_InstallerLanguageChangedEvent" },
                    { "UserDeclinedNet45()", "eIxneviaAnalytics_InstallerNet45UserDeclined" },
                    { "ExitClicked(main)", "eIxneviaAnalytics_InstallerExitClicked" },
                    { "ExitApproved(main)", "eInstallerExitConfirmation" },
                    { "InstallClicked({\"createIxneviaDesktopIcon\":true,\"language\":\"de\"})", "eIxneviaAnalyticsInstallerInstallClicked" },
                    { "ErrorHelpClicked(faq)", "eIxneviaAnalyticsHelpClicked" },
                    { "UserOn32BitOSArchitecture()", "eInstallerErrorEvent" },
                    { "OSInsiderUnsupported()", "eInstallerOSInsiderUnsupportedEvent" },
                    { "ManageCmpClicked()", "ManageCmpClick_InstallSummeryWindowEvent" },
                    { "ManageCmpViewed()", "ManageCmpViewed_InstallSummeryWindowEvent" },
                    { "CmpDefaultChanged()", "CmpDefult_InstallSummeryWindowEvent" },
                    { "CmpAcceptInstallClick({\"consent_type\":\"all\",\"legitimate_interest_type\":\"none\",\"vendor_list_version\":7})", "CmpAcceptInstallClick_PurposeManagement" },
                    { "CmpPurposesManagement({\"consent_type\":\"some\",\"legitimate_interest_type\":\"all\",\"vendor_list_version\":8})", "CmpPurposesManagement_PurposeManagement" },
                    { "ContentRecommendation(2|install|recapp1|exp1|B|{\"slot\":\"top\"})", "eIxneviaAnalytics_InstallerContentRecommendationClicked" },
                    { "ContentRecommendationImpression(recapp1|myapp|0|exp1|B|{\"slot\":\"top\"})", "eIxneviaAnalytics_InstallerContentRecommendation" }
                };
                // Every call goes to the same run, with window.Close() last, so all events share
                // the tag's extensionid, appchannel and utm_source.
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl, "tag:extensionid=myapp&appchannel=beta&utm_source=site" },
                    calls.Keys.Select(call => "analytics." + call).Concat(new[] { "window.Close()" }).ToArray());

                Assert.Contains("MAIN RETURNED 0", run.Output);
                // Every event must carry the installer assembly's own version string.
                string version = typeof(InstallerWindowManager).Assembly.GetName().Version.ToString();
                foreach (string name in calls.Values)
                {
                    string line = Line(sandbox.ApiLog, name);
                    Assert.Contains("\"version\":\"" + version + "\"", line);
                    // Every event carries silentInstall as the string "false" and source taken
                    // from utm_source.
                    Assert.Contains("\"silentInstall\":\"false\",\"source\":\"site\"", line);
                }

                // The selected app and its channel (the tag's) go with the events that name the app.
                foreach (string name in new[] { "eIxneviaAnalytics_InstallerExitClicked", "eInstallerExitConfirmation", "eInstallerErrorEvent",
                    "eIxneviaAnalytics_InstallerContentRecommendationClicked", "eIxneviaAnalytics_InstallerContentRecommendation" })
                {
                    Assert.Contains("\"sel_app\":\"myapp\",\"sel_app_channel\":\"beta\"", Line(sandbox.ApiLog, name));
                }

                // UserOn32BitOSArchitecture sends the generic error event, told apart by its error
                // code.
                Assert.Contains("\"value\":" + (int)eInstallerErrorCode.UserOn32BitOSArchitecture + ".0", Line(sandbox.ApiLog, "eInstallerErrorEvent"));
                // The JSON booleans become "1" or "0" strings, and flags the page did not send are
                // reported as "0".
                Assert.Contains("\"createIxneviaDesktopIcon\":\"1\",\"createAppDesktopIcon\":\"0\",\"cleanPrevInstalledDataAndSettings\":\"0\",\"language\":\"de\"",
                    Line(sandbox.ApiLog, "eIxneviaAnalyticsInstallerInstallClicked"));
                // page_source is added, and the numeric vendor_list_version is sent as the string
                // "8".
                Assert.Contains("\"page_source\":\"Installer\",\"consent_type\":\"some\",\"legitimate_interest_type\":\"all\",\"vendor_list_version\":\"8\"",
                    Line(sandbox.ApiLog, "CmpPurposesManagement_PurposeManagement"));
                // The first |-separated field, 2, becomes the event value 2.0.
                Assert.Contains("\"value\":2.0", Line(sandbox.ApiLog, "eIxneviaAnalytics_InstallerContentRecommendationClicked"));
                Assert.Contains("\"cri_app\":\"recapp1\",\"experiment_name\":\"exp1\",\"variant\":\"B\"", Line(sandbox.ApiLog, "eIxneviaAnalytics_InstallerContentRecommendationClicked"));
                // The impression's second field becomes host_app, and its third field, 0, is sent
                // as game_trigger "False".
                Assert.Contains("\"host_app\":\"myapp\",\"rec_app\":\"recapp1\",\"game_trigger\":\"False\"", Line(sandbox.ApiLog, "eIxneviaAnalytics_InstallerContentRecommendation"));
            }
        }

        // The client as its setup installs it (the stand-in under the names an installation holds) and registers it.
        private static string InstallClient(Sandbox sandbox)
        {
            string installed = Path.Combine(sandbox.Root, "Installed");
            Directory.CreateDirectory(installed);
            // The same executable is copied under each name, so launches of any of them leave a
            // command-line log in the folder.
            foreach (string name in new[] { "Ixnevia.exe", "OverwolfLauncher.exe", "OWUninstaller.exe" })
            {
                File.Copy(Path.Combine(Sandbox.OutputDir, "Ixnevia.exe"), Path.Combine(installed, name));
            }

            // The InstallFolder value is where the installer looks for an existing installation.
            sandbox.SetRegistryValue(@"LocalMachine\Software\Ixnevia", "InstallFolder", "string", installed);
            return installed;
        }

        // The results of the driver's steps that start with step, in order (its lines "CALL step => result").
        private static string[] Results(RunResult run, string step)
        {
            // The result is everything after the first " => " on a matching line, with any
            // trailing '\r' removed for CRLF output. Because matching is by prefix, a shorter step
            // name also picks up longer steps that start with it.
            return run.Output.Split('\n').Where(line => line.StartsWith("CALL " + step))
                .Select(line => line.Substring(line.IndexOf(" => ") + 4).TrimEnd('\r')).ToArray();
        }

        private static string Result(RunResult run, string step)
        {
            // First throws if no step matched, which fails the test.
            return Results(run, step).First();
        }

        // The first API log line of the counter or tracking call named name (that holds also, when given).
        private static string Line(string log, string name, string also = "")
        {
            // The default also, "", is contained in every line. A missing event yields a "(no
            // name)" text, so Contains assertions fail naming the event rather than on null.
            return log.Split('\n').FirstOrDefault(line => line.Contains("\"name\":\"" + name + "\"") && line.Contains(also)) ?? "(no " + name + ")";
        }

        private static int Count(string text, string what)
        {
            // Counts non-overlapping occurrences from the shrinkage in length, so "abab" searched
            // for "ab" gives (4 - 0) / 2 = 2. what must not be empty.
            return (text.Length - text.Replace(what, string.Empty).Length) / what.Length;
        }
    }
}
