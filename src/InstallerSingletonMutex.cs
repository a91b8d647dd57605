/*
 * Decides whether another installer process is running by trying to create and own a named system
 * mutex, showing a message unless silent and always logging an error. The answer is cached in
 * static fields and reused on later calls.
 */
using IxneVia.Client.CommonUtils.Logging;
using System.Threading;
using System.Windows.Forms;

namespace GarleTro
{
    public class InstallerSingletonMutex
    {
        private static ILogger _logger = LogHelper.GetLogger();

        private static readonly string kMutexNameGarleTro = "IxneviaInstaller";
        private static Mutex _singletonMutex = null;
        private static bool _alreadyRunning = false;

        public static string electronPartnerName = "";

        public static bool InstallerAlreadyRunning(bool silent, bool forceCheck = false)
        {
            // The first answer is reused; forceCheck closes the held handle and tests again.
            if (_singletonMutex != null && !forceCheck)
            {
                return _alreadyRunning;
            }

            bool res = false;

            if (_singletonMutex != null)
            {
                _singletonMutex.Close();
            }

            // With electronPartnerName "abc" the name becomes IxneviaInstaller_abc, so each
            // partner gets its own lock.
            string _mutexName = string.IsNullOrEmpty(electronPartnerName) ? kMutexNameGarleTro : kMutexNameGarleTro + "_" + electronPartnerName;


            // res is true only if this call created the mutex; keeping the handle in a static
            // field keeps ownership for the life of the process.
            _singletonMutex = new Mutex(true, _mutexName, out res);

            if (!res)
            {
                if (!silent)
                {
                    MessageBox.Show("Another instance of Ixnevia Installer is running. Please close it and try again.", "Ixnevia Installer", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }

                _logger.LogError("Another instance of Ixnevia Installer is running. Please close it and try again.");
            }

            _alreadyRunning = !res;

            return _alreadyRunning;
        }
    }
}
