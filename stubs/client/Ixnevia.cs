// Stand-in for the Ixnevia client (Ixnevia.exe), which can't be had here.
// It appends the command line it was started with to commandline.log beside itself, then shows a
// window titled "OverWolf Server" (the window the installer waits for) until it is closed, or for
// at most IXNEVIA_CLIENT_SECONDS seconds (60 by default) so that no run leaves it behind.
using System;
using System.IO;
using System.Windows.Forms;

static class IxneviaClient
{
    [STAThread]
    static int Main(string[] args)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        File.AppendAllText(Path.Combine(folder, "commandline.log"), string.Join(" ", args) + Environment.NewLine);

        int seconds;
        if (!int.TryParse(Environment.GetEnvironmentVariable("IXNEVIA_CLIENT_SECONDS"), out seconds))
        {
            seconds = 60;
        }

        var form = new Form { Text = "OverWolf Server", Width = 200, Height = 100 };
        var timer = new Timer { Interval = seconds * 1000 };
        timer.Tick += delegate { form.Close(); };
        timer.Start();
        Application.Run(form);
        return 0;
    }
}
