using System;
using System.IO;

namespace IxneVia.Client.CommonUtils
{
    public static class IxneviaTempFilename
    {
        /// <summary>
        /// The Ixnevia folder under the user's local application data (created when missing).
        /// </summary>
        public static string IxneviaLocalAppData
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnevia");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }
}
