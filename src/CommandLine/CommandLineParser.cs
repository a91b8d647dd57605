/*
 * Turns the process's argument array into an Options object in two passes. ParseWithNewParser
 * first lets the CommandLine library fill the properties that carry [Option] attributes. Parse
 * then scans the same array by hand for single-dash flags through checkArgs. checkArgs matches
 * case-insensitively, picks up an optional value from the next argument and echoes a message to
 * the parent console. The hand-written checks run after the library pass, so for Silent, which
 * both passes set, a matching flag here can overwrite the library's value. JoinArguments is a
 * separate helper that formats an argument list as one string.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;
using CommandLine;

namespace GarleTro.CommandLine
{
    public class CommandLineParser
    {
        /// <summary>
        /// Appends each argument followed by ", ", so ["a", "b"] gives "a, b, " with a trailing
        /// separator. A null or empty array gives an empty string.
        /// </summary>
        public static string JoinArguments(string[] args)
        {
            var sb = new StringBuilder();
            if (args != null && args.Length > 0)
            {
                foreach (var str in args)
                {
                    sb.Append(string.Format("{0}, ", str));
                }
            }

            return sb.ToString();
        }

        private static readonly ILogger _logger = LogHelper.GetLogger();

        /// <summary>
        /// Always replaces commandLineOptions with a fresh Options, so anything not named in args
        /// keeps the constructor defaults.
        /// </summary>
        public static void Parse(string[] args, out Options commandLineOptions)
        {
            commandLineOptions = new Options();

            // With no arguments the method returns before any parsing, which also leaves
            // RunAsSystemAccount at false instead of asking OSInfoHelper.
            if (args.Length == 0)
            {
                return;
            }

            ParseWithNewParser(args, commandLineOptions);

            #region Enums Based On Arguments

            // checkArgs only overwrites this when a flag is followed by a value, so it is set back
            // to empty before each flag whose value is stored. E.g. for "-Channel beta
            // -AnalyticsParameters -Silent", the reset before AnalyticsParameters is what makes it
            // empty rather than "beta", since "-Silent" starts with "-" and is not taken as a
            // value.
            string followingArgument = String.Empty;
            #region Channel


            if (checkArgs(args,
                "-Channel",
                "\n\nWelcome aboard!\nA Channel version of this product will be installed - Good luck!",
                ref followingArgument))
            {
                commandLineOptions.Channel = followingArgument;
            }

            #endregion

            #region AnalyticsParameters

            followingArgument = String.Empty;
            if (checkArgs(args,
                "-AnalyticsParameters",
                "\nUserGroupId: {0}", ref followingArgument))
            {
                commandLineOptions.AnalyticsParameters = followingArgument;
            }

            #endregion

            #region HasCustomPromoPages

            followingArgument = String.Empty;
            if (checkArgs(args,
                "-customPromoPages",
                "\nCustomPromoPages: {0}", ref followingArgument))
            {
                // Only the presence of the flag matters here; a value after it is echoed but not
                // stored.
                commandLineOptions.HasCustomPromoPages = true;
            }

            #endregion

            #region PartnerCustomizationLevel

            followingArgument = String.Empty;
            if (checkArgs(args,
                "-partnerCustomizationLevel",
                "\npartnerCustomizationLevel: {0}", ref followingArgument))
            {
                // A missing or non-numeric value makes TryParse fail and leaves the level at the
                // constructor default 0, while "-partnerCustomizationLevel 3" stores 3.
                if (Int32.TryParse(followingArgument, out var partnerCustomizationLevel))
                {
                    commandLineOptions.PartnerCustomizationLevel = partnerCustomizationLevel;
                }
            }

            #endregion

            #region TestDotNet

            if (checkArgs(args,
                "-testdotNET",
                "\nTestDonet: {0}", ref followingArgument))
            {
                commandLineOptions.TestDotNet = true;
            }

            #endregion

            #region AllowOSInsider

            if (checkArgs(args,
                "-AllowWindowsInsider",
                "\nAllowing Insider OS version", ref followingArgument))
            {
                commandLineOptions.AllowOSInsider = true;
            }

            #endregion

            #region HTMLAppPath

            followingArgument = String.Empty;
            if (checkArgs(args,
                "-htmlapppath",
                "\noverride default html app path", ref followingArgument))
            {
                commandLineOptions.HTMLAppPath = followingArgument;
            }

            if (checkArgs(args,
                "-simulateInsider",
                "\nSimulating Insider OS version", ref followingArgument))
            {
                commandLineOptions.SimulateOSInsider = true;
            }

            #endregion
            
            #region SimulateCrash

            if (checkArgs(args,
                "-SimulateCrash",
                "\n\nCRASH AND BURN!", ref followingArgument))
            {
                commandLineOptions.SimulateCrash = true;
            }

            #endregion

            #region Tester

            if (checkArgs(args,
                "-Tester",
                "\n\nWelcome aboard Tester!", ref followingArgument))
            {
                commandLineOptions.Tester = true;
            }
            if (checkArgs(args,
                "-DebugErrorWindows",
                "\n\nDebugErrorWindows!!", ref followingArgument))
            {
                commandLineOptions.DebugErrorWindows = true;
            }

            #endregion

            #region MiniOWSTP

            if (checkArgs(args,
                "-MiniSTP",
                "\n\nWelcome aboard Mini Stpier!!", ref followingArgument))
            {
                commandLineOptions.MiniSTP = true;
            }

            #endregion

            #region SkipAddExtensionToDockFlow

            if (checkArgs(args,
                "-skipaddtodock",
                "\nSkip add to dock flow", ref followingArgument))
            {
                commandLineOptions.SkipAddExtensionToDockFlow = true;
            }

            #endregion

            #region UseCustomProgress

            followingArgument = String.Empty;
            if (checkArgs(args,
                "-useCustomProgress",
                "\n use a custom progress html", ref followingArgument))
            {
                commandLineOptions.UseCustomProgress = followingArgument;
            }

            #endregion
            
            #region throw sentry exception

            if (checkArgs(args,
                "-throwSentryException",
                "\n Throws a sentry exception", ref followingArgument))
            {
                commandLineOptions.throwSentryException = true;
            }

            #endregion
            #region APIUrlOverride

            followingArgument = String.Empty;
            if (checkArgs(args,
                "-apiurl",
                "\noverride http://api.example", ref followingArgument))
            {
                commandLineOptions.APIUrlOverride = followingArgument;
            }

            #endregion

            #region Show script errors

            if (checkArgs(args,
                "-showscripterrors",
                "\nshow js errors", ref followingArgument))
            {
                commandLineOptions.ShowScriptErrors = true;
            }

            #endregion

            #region Silent

            if (checkArgs(args,
                "-Silent",
                "\nSilent mode", ref followingArgument))
            {
                commandLineOptions.Silent = true;
            }

            #endregion

            #region NoAutoLaunch

            if (checkArgs(args, "-NoAutoLaunch", "\nNo auto launching Ixnevia.exe when in silent mode",
                ref followingArgument))
            {
                commandLineOptions.NoAutoLaunch = true;
            }

            #endregion

            #region SetupPath

            followingArgument = string.Empty;
            if (checkArgs(args,
                "-SetupPath",
                "\nSetupPath: {0}", ref followingArgument))
            {
                commandLineOptions.SetupPath = followingArgument;
            }

            #endregion

            #region GamelistPath

            followingArgument = string.Empty;
            if (checkArgs(args,
                "-GamelistPath",
                "\nGamelistPath: {0}", ref followingArgument))
            {
                commandLineOptions.GamelistPath = followingArgument;
            }

            #endregion

            #region Offline

            if (checkArgs(args,
                "-offline",
                "\noffline", ref followingArgument))
            {
                commandLineOptions.Offline = true;
            }

            #endregion

            #region Headless

            if (checkArgs(args,
                "-headless",
                "\\headless", ref followingArgument))
            {
                commandLineOptions.Headless = true;
            }

            #endregion

            #region exepath

            followingArgument = string.Empty;
            if (checkArgs(args,
                "-exepath",
                "\nexepath: {0}", ref followingArgument))
            {
                commandLineOptions.SetupExecutionPath = followingArgument;
            }

            #endregion

            #region complete offline installation


            if (checkArgs(args, "-completeofflineinstallation", "\ncompleteofflineinstallation",
                ref followingArgument))
            {
                commandLineOptions.CompleteOfflineInstallation = true;
            }

            #endregion

            #region RunAsSystemAccount

            // Passing the flag forces true. Without it the value comes from
            // OSInfoHelper.RunningAsSystemAccount, making this the one option in Parse whose
            // default depends on the running process rather than a constant.
            if (checkArgs(args, "-assystemaccount", "\nassystemacount",
                ref followingArgument))
            {
                commandLineOptions.RunAsSystemAccount = true;
            }
            else
            {
                commandLineOptions.RunAsSystemAccount = OSInfoHelper.RunningAsSystemAccount();
            }
            #endregion
            #endregion
        }

        /// <summary>
        /// Runs the library parser and catches and logs any exception, so a failure here never
        /// stops the hand-written checks in Parse.
        /// </summary>
        private static void ParseWithNewParser(string[] args, Options commandLineOptions)
        {
            try
            {
                var newParser = new Parser((with) =>
                {
                    // Arguments the library does not recognise are skipped rather than failing the
                    // parse, which lets the flags handled by checkArgs share the same array.
                    // Option names match regardless of case.
                    with.IgnoreUnknownArguments = true;
                    with.CaseSensitive = false;

                });
                // The callback passed here only writes an error log entry when strict parsing
                // reports a failure.
                newParser.ParseArgumentsStrict(args, commandLineOptions, () => { _logger.LogError("new command line parse"); }
                );
                _logger.LogInfo("Electron url: " + commandLineOptions.ZenleNexUrl + " " + string.Join(",", args));
            }
            catch (Exception e)
            {
                _logger.LogErrorEx("New command line parser error",e);
            }
        }

        /// <summary>
        /// Scans every argument, not just the first match, comparing with i_Arg case-insensitively.
        /// On each match it takes the next argument as the value when one exists and does not start
        /// with "-". It then attaches to the parent process's console and prints i_OutputMessage
        /// with that value in place of {0}. If the flag appears twice, the later value wins and the
        /// message prints twice. The return value only says whether the flag was present, and with
        /// no following value r_FollowingArgument keeps what the caller passed in.
        /// </summary>
        private static bool checkArgs(string[] i_Args, string i_Arg, string i_OutputMessage, ref string r_FollowingArgument)
        {
            bool containArg = false;
            int index = 0;

            foreach (string arg in i_Args)
            {
                if (arg.Equals(i_Arg, StringComparison.OrdinalIgnoreCase))
                {
                    containArg = true;

                    // E.g. for ["-SetupPath", "C:\s", "-Silent"], -SetupPath gets "C:\s", while
                    // -Silent at the last index has no next element and takes nothing.
                    if (i_Args.Length > index + 1 && !i_Args[index + 1].StartsWith("-"))
                    {
                        r_FollowingArgument = i_Args[index + 1];

                    }

                    // Lets a process started from a command prompt write its echo to that prompt.
                    // The return value is ignored, so printing is attempted whether or not
                    // attaching worked.
                    AttachConsole(ATTACH_PARENT_PROCESS);
                    Console.WriteLine(string.Format(i_OutputMessage, r_FollowingArgument) + "\n");
                    Console.Out.Flush();

                }

                index++;
            }

            return containArg;
        }

        /// <summary>
        /// The value -1 tells AttachConsole to use the console of the parent process.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", EntryPoint = "FreeConsole")]
        private static extern bool FreeConsole();
    }
}
