using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace IxneVia.Client.CommonUtils
{
    /// <summary>
    /// Facts about the operating system the installer runs on.
    /// </summary>
    public static class OSInfoHelper
    {
        private const string kCurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string kSelfHostApplicabilityKey = @"SOFTWARE\Microsoft\WindowsSelfHost\Applicability";

        /// <summary>
        /// The OS build as the file version of kernel32.dll (the real build, unlike Environment.OSVersion);
        /// Environment.OSVersion's version where there is no kernel32.dll.
        /// </summary>
        public static string GetOsVerByKernelDllStr()
        {
            string kernelPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "kernel32.dll");
            if (File.Exists(kernelPath))
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(kernelPath);
                return string.Format("{0}.{1}.{2}.{3}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }

            return Environment.OSVersion.Version.ToString();
        }

        public static bool RunningAsSystemAccount()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return identity.IsSystem;
            }
        }

        /// <summary>
        /// A Windows Insider build: the machine is enrolled in a self-host (Insider) branch.
        /// </summary>
        public static bool IsWindows10Insider()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(kSelfHostApplicabilityKey, false))
            {
                string branchName = key?.GetValue("BranchName") as string;
                return !string.IsNullOrEmpty(branchName);
            }
        }

        /// <summary>
        /// Windows 10 or later, by the registry's CurrentMajorVersionNumber (Environment.OSVersion reports 6.2
        /// to processes without a compatibility manifest).
        /// </summary>
        public static bool IsWindows10OrGreater()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(kCurrentVersionKey, false))
            {
                object major = key?.GetValue("CurrentMajorVersionNumber");
                if (major != null)
                {
                    return Convert.ToInt32(major) >= 10;
                }
            }

            return Environment.OSVersion.Version.Major >= 10;
        }

        /// <summary>64 or 32.</summary>
        public static int getOSArchitecture()
        {
            return Environment.Is64BitOperatingSystem ? 64 : 32;
        }
    }
}
