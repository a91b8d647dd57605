/*
 * Feeds argument lists straight to the installer's non-public static ParseCommandLineArguments
 * through reflection and checks the Options it fills, without starting the installer. One test
 * covers the single-dash switches, each either a bare flag or a name followed by its value. The
 * other covers the double-dash switches and the trailing tag: query string, including how
 * --app-name and the tag's appname combine.
 */
using System.Reflection;
using GarleTro.CommandLine;
using Xunit;

namespace GarleTro.Tests
{
    // The command line as Main reads it first (Program.ParseCommandLineArguments): the old-style options, the
    // new-style ones and the tag all reach Options.
    public class CommandLineTests
    {
        [Fact]
        public void OldStyleOptions_ReachOptions()
        {
            // Every bare flag in this list is asserted true below in one combined check, so
            // dropping one here fails that Assert.True without naming which flag it was.
            Options options = Parse("-Channel", "beta", "-AnalyticsParameters", "group7", "-customPromoPages", "-partnerCustomizationLevel", "3",
                "-testdotNET", "-AllowWindowsInsider", "-htmlapppath", "/html", "-simulateInsider", "-SimulateCrash", "-Tester",
                "-DebugErrorWindows", "-MiniSTP", "-skipaddtodock", "-useCustomProgress", "progress.html", "-throwSentryException",
                "-apiurl", "http://127.0.0.1:8765", "-showscripterrors", "-Silent", "-NoAutoLaunch", "-SetupPath", "/setup.7z",
                "-GamelistPath", "/gamelist.xml", "-offline", "-headless", "-exepath", "/exe", "-completeofflineinstallation", "-assystemaccount");

            Assert.Equal("beta", options.Channel);
            // -Channel also fills the tagged data's channel, so both places read beta.
            Assert.Equal("beta", options.TaggedData.Channel);
            Assert.Equal("group7", options.AnalyticsParameters);
            Assert.Equal(3, options.PartnerCustomizationLevel);
            Assert.Equal("/html", options.HTMLAppPath);
            Assert.Equal("progress.html", options.UseCustomProgress);
            Assert.Equal("http://127.0.0.1:8765", options.APIUrlOverride);
            Assert.Equal("/setup.7z", options.SetupPath);
            Assert.Equal("/gamelist.xml", options.GamelistPath);
            Assert.Equal("/exe", options.SetupExecutionPath);
            Assert.True(options.HasCustomPromoPages && options.TestDotNet && options.AllowOSInsider && options.SimulateOSInsider
                && options.SimulateCrash && options.Tester && options.DebugErrorWindows && options.MiniSTP && options.SkipAddExtensionToDockFlow
                && options.throwSentryException && options.ShowScriptErrors && options.Silent && options.NoAutoLaunch && options.Offline
                && options.Headless && options.CompleteOfflineInstallation && options.RunAsSystemAccount);
            // No --zenlenexUrl is given, so this run is not an ow-electron install.
            Assert.False(options.IsZenleNex);
        }

        [Fact]
        public void NewStyleOptionsAndTheTag_ReachOptions_AndTheAppNameFillsOnlyAnEmptyTaggedOne()
        {
            // The customize file is passed with its own quotes, the extra setup args as one
            // argument with a space, and --app-name percent-encoded; the tag's appname= is present
            // but empty.
            Options options = Parse("--zenlenexUrl", "http://127.0.0.1:8765/files/App.exe", "--auto-close", "--setup-timeout", "45",
                "--customize-file", "\"result file.json\"", "--extra-setup-args", "/x /y", "--override-phasing", "7", "--caller-pid", "4242",
                "--disable-cri", "--silent", "--app-name", "My%20App",
                "tag:extensionid=abcdefgh&appname=&channel=tagged&partnerid=12&language=de&browser=chrome&utm_source=site");

            Assert.Equal("http://127.0.0.1:8765/files/App.exe", options.ZenleNexUrl);
            Assert.True(options.IsZenleNex && options.IsElectronSilentInstall && options.AutoCloseOnFinishInstallation && options.DisableCRI);
            Assert.Equal(45, options.SetupTimeout);
            // The surrounding quotes are stripped, and the space inside stays.
            Assert.Equal("result file.json", options.CustomizeResultFile);
            Assert.Equal("/x /y", options.ElectronAdditionalArgs);
            Assert.Equal(7, options.OverridePhasing);
            Assert.Equal(4242, options.CallerProcessId);
            Assert.Equal("abcdefgh", options.TaggedData.ExtensionId);
            Assert.Equal("tagged", options.TaggedData.Channel);
            Assert.Equal(12, options.TaggedData.PartnerId);
            Assert.Equal("de", options.TaggedData.Language);
            Assert.Equal("chrome", options.TaggedData.Browser);
            Assert.Equal("site", options.TaggedData.UrlParams.Source);
            // The tag's appname is empty, so the decoded --app-name value fills it: My%20App
            // becomes My App.
            Assert.Equal("My App", options.TaggedData.AppName);

            // When the tag carries its own appname, it wins: Tagged%20App decodes to Tagged App,
            // and the Other given by --app-name is ignored.
            Assert.Equal("Tagged App", Parse("--app-name", "Other", "tag:appname=Tagged%20App").TaggedData.AppName);
        }

        private static Options Parse(params string[] args)
        {
            // The parser is non-public, so it is looked up by name in the assembly that holds
            // InstallerWindowManager; after a rename or a changed signature, GetMethod returns
            // null and the Invoke below throws.
            MethodInfo parse = typeof(InstallerWindowManager).Assembly.GetType("GarleTro.Program")
                .GetMethod("ParseCommandLineArguments", BindingFlags.Static | BindingFlags.NonPublic);
            // The second slot stands for the out parameter: Invoke writes the parsed Options back
            // into this array, which is why the result is read from arguments[1] afterwards.
            var arguments = new object[] { args, null };
            parse.Invoke(null, arguments);
            return (Options)arguments[1];
        }
    }
}
