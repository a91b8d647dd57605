using System;
using Microsoft.Win32;
using IxneVia.Client.CommonUtils.SharedFramework;

namespace IxneVia.Client.CommonUtils.Helper
{
    public static class MuidHelper
    {
        private const string kCryptographyKey = @"SOFTWARE\Microsoft\Cryptography";

        private static string s_MuidV2;

        /// <summary>
        /// The machine's unique id: MD5 (upper-case hex) of the Windows MachineGuid,
        /// or of the machine name where there is none.
        /// </summary>
        public static string MUIDV2
        {
            get
            {
                if (s_MuidV2 == null)
                {
                    string machineId;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(kCryptographyKey, false))
                    {
                        machineId = key?.GetValue("MachineGuid") as string;
                    }

                    s_MuidV2 = HashAlgorithmHelper.ComputeMD5Hash(machineId ?? Environment.MachineName, true);
                }

                return s_MuidV2;
            }
        }
    }
}
