/*
 * Native export called in nsis7z.dll (NSIS's 7z plugin, shipped beside the installer exe;
 * under Mono "nsis7z.dll" resolves to the stand-in libnsis7z.so):
 *
 *     int Extract(const char* archivePath, const char* outputFolder);    // cdecl, narrow (UTF-8 under Mono) strings
 *
 * Extracts every entry of the 7z archive archivePath into outputFolder (which exists), keeping the
 * archive's relative paths. Returns 0 on success, a non-zero error code otherwise.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace IxneVia.Client.CommonUtils
{
    public static class Nsis7zHandler
    {
        [DllImport("nsis7z.dll", EntryPoint = "Extract", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeExtract(string archivePath, string outputFolder);

        /// <summary>
        /// Extracts the 7z archive into the folder; throws when nsis7z reports an error.
        /// </summary>
        public static void Extract(string archivePath, string outputFolder)
        {
            int result = NativeExtract(archivePath, outputFolder);
            if (result != 0)
            {
                throw new IOException(string.Format("nsis7z failed to extract '{0}' to '{1}' (error {2})",
                    archivePath, outputFolder, result));
            }
        }
    }
}
