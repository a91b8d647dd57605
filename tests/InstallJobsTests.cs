using System.IO;
using System.Linq;
using GarleTro.Enums;
using GarleTro.Tests.Support;
using Xunit;

namespace GarleTro.Tests
{
    // The install jobs, each run as a user runs GarleTro.exe, against the stand-ins.
    public class InstallJobsTests
    {
        [Fact]
        public void InteractiveInstall_PageCallsTakeTheStateMachineToInstalledAndLaunchTheClient()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.StartServer();
                string target = Path.Combine(sandbox.Root, "Chosen Folder");
                RunResult run = sandbox.Run(new[] { "-apiurl", sandbox.ApiUrl }, new[]
                {
                    "control.CurrentState",
                    "control.SetGlobalParameters({\"targetDirectory\":\"" + target + "\",\"createIxneviaDesktopIcon\":true})",
                    "control.Execute()",
                    "wait:initialized",
                    "control.Execute()",
                    "wait:installed_successfully",
                    "control.LaunchIxnevia()"
                });

                Assert.Contains("CALL control.CurrentState => idle", run.Output);
                Assert.Contains("CALL wait:installed_successfully => installed_successfully", run.Output);
                string[] states = { "initializing", "initialized", "downloading_setup", "downloading_gameslist", "downloading_bundled_apps",
                    "setup_ready_for_install", "installing", "setup_installed", "post_installation", "installed_successfully" };
                AssertStatesInOrder(run, states);

                Assert.Contains("SCRIPT GARLETRO_EVENT_CLIENT_DOWNLOAD_PROGRESS_CHANGED", run.Output);
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("-frominstaller", WaitForFile(Path.Combine(target, "commandline.log")));
                Assert.Contains("POST /tracking {\"id\":1,\"name\":\"COUNTER_ID_OW_INSTALLED_SUCCESSFULLY\"", sandbox.ApiLog);
            }
        }

        [Fact]
        public void SilentInstall_InstallsIntoTheDefaultFolderWithoutWindowAndExitsZero()
        {
            foreach (string mode in new[] { "-silent", "-headless" })
            {
                using (var sandbox = new Sandbox())
                {
                    sandbox.StartServer();
                    RunResult run = sandbox.Run(new[] { mode, "-apiurl", sandbox.ApiUrl });

                    Assert.True(run.ExitCode == 0, run.ToString());
                    Assert.True(File.Exists(Path.Combine(sandbox.LocalAppData, "Ixnevia.exe")), run.ToString());
                    Assert.DoesNotContain("InstallerWindowWebView", run.Log);
                    Assert.Contains("Installed_Successfully", sandbox.ApiLog);
                }
            }
        }

        [Fact]
        public void FullSilentInstallFromLocalFiles_InstallsCopiesGameListRegistersAndPrintsResult()
        {
            using (var sandbox = new Sandbox())
            {
                string gameList = Path.Combine(sandbox.Files, "gamelist.xml");
                string target = sandbox.LocalAppData;
                // a game list that isn't there: nothing is installed
                RunResult noGameList = sandbox.Run(new[] { "-silent", "-SetupPath", Path.Combine(sandbox.Files, "IxneviaSetup.7z"), "-GamelistPath", gameList + ".missing" });
                Assert.Equal((int)eInstallerErrorCode.GeneralInstallationError & 0xFF, noGameList.ExitCode);
                Assert.False(File.Exists(Path.Combine(target, "Ixnevia.exe")), noGameList.ToString());

                RunResult run = sandbox.Run(new[] { "-silent", "-SetupPath", Path.Combine(sandbox.Files, "IxneviaSetup.7z"), "-GamelistPath", gameList });

                Assert.True(run.ExitCode == 0, run.ToString());
                Assert.Contains("succesfully installed", run.Output);
                Assert.True(File.Exists(Path.Combine(target, "Ixnevia.exe")));
                Assert.True(File.Exists(Path.Combine(sandbox.LocalAppData, "gamelist.xml")));
                Assert.Contains("Ixnevia.exe", Sandbox.ReadOrEmpty(Path.Combine(sandbox.Home, ".mono", "registry", "CurrentUser",
                    "software", "microsoft", "windows", "currentversion", "run", "values.xml")));
                Assert.True(Directory.GetFiles(Path.Combine(sandbox.Home, "Desktop"), "*.url").Any());

                File.WriteAllText(Path.Combine(sandbox.Root, "broken.7z"), "not an archive");
                RunResult failed = sandbox.Run(new[] { "-silent", "-SetupPath", Path.Combine(sandbox.Root, "broken.7z"), "-GamelistPath", gameList });
                Assert.Equal((int)eInstallerErrorCode.SetupExtractError & 0xFF, failed.ExitCode);
                Assert.Contains("-" + (int)eInstallerErrorCode.SetupExtractError + ": Failed to extract setup file", failed.Output);
            }
        }

        [Fact]
        public void CompleteOfflineInstallation_RegistersStartupMakesShortcutAndStartsTheClient()
        {
            using (var sandbox = new Sandbox())
            {
                string target = Path.Combine(sandbox.Root, "Offline");
                Directory.CreateDirectory(target);
                File.Copy(Path.Combine(Sandbox.OutputDir, "Ixnevia.exe"), Path.Combine(target, "Ixnevia.exe"));
                sandbox.SetRegistryValue(@"LocalMachine\Software\Ixnevia", "InstallFolder", "string", target);

                RunResult run = sandbox.Run(new[] { "-completeofflineinstallation" });

                Assert.Equal(0, run.ExitCode);
                Assert.Contains("-frominstaller", WaitForFile(Path.Combine(target, "commandline.log")));
                Assert.True(Directory.GetFiles(Path.Combine(sandbox.Home, "Desktop"), "*.url").Any());
            }
        }

        // The page was told of each state, in this order.
        internal static void AssertStatesInOrder(RunResult run, string[] states)
        {
            int last = -1;
            foreach (string state in states)
            {
                int at = run.Output.IndexOf("SCRIPT GARLETRO_EVENT_STATE_CHANGED(\"" + state + "\"");
                Assert.True(at > last, state + " not reached in order\n" + run);
                last = at;
            }
        }

        internal static string WaitForFile(string path)
        {
            for (int i = 0; i < 100 && !File.Exists(path); i++)
            {
                System.Threading.Thread.Sleep(100);
            }

            return Sandbox.ReadOrEmpty(path);
        }
    }
}
