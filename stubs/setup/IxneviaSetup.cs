// Stand-in for the Ixnevia setup (IxneviaSetup.exe, an NSIS installer), which can't be had here.
// Called as the installer calls it: IxneviaSetup.exe /S /D=TARGET_DIR (/D= last, unquoted).
// It installs the client stand-in (embedded as the resource Ixnevia.exe) into TARGET_DIR as Ixnevia.exe,
// with the launcher and uninstaller files that an installation holds, and writes the registry value the
// installer reads back (HKLM\Software\Ixnevia InstallFolder). It exits non-zero when it can't.
using System;
using System.IO;
using Microsoft.Win32;

static class IxneviaSetup
{
    static int Main(string[] args)
    {
        string joined = string.Join(" ", args);
        int index = joined.IndexOf("/D=", StringComparison.Ordinal);
        if (index < 0)
        {
            Console.Error.WriteLine("usage: IxneviaSetup.exe /S /D=TARGET_DIR");
            return 2;
        }

        string target = joined.Substring(index + 3).Trim();
        try
        {
            Directory.CreateDirectory(target);
            byte[] client;
            using (Stream resource = typeof(IxneviaSetup).Assembly.GetManifestResourceStream("Ixnevia.exe"))
            using (var memory = new MemoryStream())
            {
                resource.CopyTo(memory);
                client = memory.ToArray();
            }

            foreach (string name in new[] { "Ixnevia.exe", "OverwolfLauncher.exe", "OWUninstaller.exe" })
            {
                File.WriteAllBytes(Path.Combine(target, name), client);
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Ixnevia"))
            {
                key.SetValue("InstallFolder", target);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Setup failed: " + ex.Message);
            return 1;
        }

        Console.WriteLine("Installed into " + target);
        return 0;
    }
}
