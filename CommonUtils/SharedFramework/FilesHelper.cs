using System;
using System.IO;
using IxneVia.Client.CommonUtils.Logging;

namespace IxneVia.Client.CommonUtils.SharedFramework
{
    public static class FilesHelper
    {
        private static readonly ILogger s_Logger = LogHelper.GetLogger();

        /// <summary>
        /// Deletes the file (first clearing its read-only flag when clearReadOnly) without throwing;
        /// true when the file is gone.
        /// </summary>
        public static bool SafeDeleteFile(string filePath, bool clearReadOnly)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return true;
                }

                if (clearReadOnly)
                {
                    File.SetAttributes(filePath, File.GetAttributes(filePath) & ~FileAttributes.ReadOnly);
                }

                File.Delete(filePath);
                return true;
            }
            catch (Exception ex)
            {
                s_Logger.LogErrorEx("Failed to delete " + filePath, ex);
                return false;
            }
        }

        /// <summary>
        /// True when the file's hash of the given type equals the expected checksum (hex, any case);
        /// otherwise false, with the reason in error.
        /// </summary>
        public static bool TestChecksum(HashAlgorithmHelper.HashType hashType, string filePath, string expectedChecksum, ref string error)
        {
            if (string.IsNullOrEmpty(expectedChecksum))
            {
                error = "no " + hashType + " checksum to compare with";
                return false;
            }

            try
            {
                string actual = HashAlgorithmHelper.ComputeFileHash(hashType, filePath);
                if (string.Equals(actual, expectedChecksum.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                error = string.Format("{0} mismatch: expected {1}, file has {2}", hashType, expectedChecksum, actual);
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
