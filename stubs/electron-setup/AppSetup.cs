// Stand-in for an ow-electron app's setup (an electron-builder NSIS installer), which can't be had here.
// The real setup knows its app; this one takes the app id from its own file name, "<app id>-setup.exe".
// Run as the installer runs it (its switches: /S, /allusers, /currentuser and any extra arguments), it appends
// its command line to setup.log in the install folder, installs the app there (the client stand-in, embedded as
// the resource App.exe) as "<app id>.exe", and writes what the real setup writes:
// HKCU\Software\IxneviaElectron\<app id> InstallLocation and ShortcutName. Like the real setup it installs where
// InstallLocation already points (the installer records the chosen folder there first; an update goes where the
// app is), else into local application data\Programs\<app id>. It exits non-zero when it can't.
using System;
using System.IO;
using Microsoft.Win32;

static class AppSetup
{
    static int Main(string[] args)
    {
        string fileName = Path.GetFileNameWithoutExtension(typeof(AppSetup).Assembly.Location);
        int dash = fileName.IndexOf('-');
        string appId = dash > 0 ? fileName.Substring(0, dash) : fileName;
        string exeName = appId + ".exe";
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\IxneviaElectron\" + appId))
            {
                string target = key.GetValue("InstallLocation") as string;
                if (string.IsNullOrEmpty(target))
                {
                    target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", appId);
                }

                Directory.CreateDirectory(target);
                File.AppendAllText(Path.Combine(target, "setup.log"), string.Join(" ", args) + Environment.NewLine);
                using (Stream resource = typeof(AppSetup).Assembly.GetManifestResourceStream("App.exe"))
                using (Stream app = File.Create(Path.Combine(target, exeName)))
                {
                    resource.CopyTo(app);
                }

                key.SetValue("InstallLocation", target);
                key.SetValue("ShortcutName", exeName);
                Console.WriteLine("Installed " + appId + " into " + target);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Setup failed: " + ex.Message);
            return 1;
        }

        return 0;
    }
}
