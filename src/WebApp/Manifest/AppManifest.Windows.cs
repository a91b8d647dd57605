/*
 * Adds a reader to the partial AppManifest for the named windows in a manifest file on disk. It
 * returns null instead of throwing when the file cannot be read, is not valid JSON, or has no
 * windows object, and it logs each of these cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarleTro.WebApp.Manifest
{
    public partial class AppManifest
    {
        private const string kWindowsField = "windows";

        // Reads the manifest's "windows" object: { "windows": { "<name>": { "file": ..., "size": ... }, ... } }
        private Dictionary<string, AppManifestWindow> SafeParseWindows(FileInfo fileInfo)
        {
            try
            {
                JObject manifest = JObject.Parse(File.ReadAllText(fileInfo.FullName));
                // The null-conditional turns a missing windows key into null instead of an
                // exception. A value that cannot become the dictionary throws and is caught below.
                var windows = manifest[kWindowsField]?.ToObject<Dictionary<string, AppManifestWindow>>();
                if (windows == null)
                {
                    _logger.LogError("no windows in app manifest: " + fileInfo.FullName);
                }

                return windows;
            }
            catch (Exception ex)
            {
                _logger.LogErrorEx("failed to parse app manifest: " + fileInfo.FullName, ex);
                return null;
            }
        }
    }
}
