using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace GarleTro.Tests.Support
{
    // Does the page's part in a GarleTro process: runs Program.Main (as GarleTro.exe does) and, once the
    // web app is loaded in the WebView2 stand-in, makes the host-object calls that the page would make.
    // Usage: GarleTro.Tests.exe STEP... -- GARLETRO_ARGS...
    //   object.Method(arg|arg)  calls a host object's method (string arguments converted to its parameters)
    //   object.Property         reads a host object's property
    //   wait:STATE              waits until control.CurrentState is STATE
    //   sleep:MS                waits MS milliseconds
    //   close                   closes the main window as its X would
    // Prints "CALL step => result" for each step and "SCRIPT text" for each script the installer runs in the page.
    public static class PageDriver
    {
        private static int s_PrintedScripts;

        [STAThread]
        public static int Main(string[] args)
        {
            int split = Array.IndexOf(args, "--");
            string[] steps = split < 0 ? args : args.Take(split).ToArray();
            string[] programArgs = split < 0 ? new string[0] : args.Skip(split + 1).ToArray();

            int exitCode = -1;
            var program = new Thread(() =>
            {
                MethodInfo main = typeof(InstallerWindowManager).Assembly.GetType("GarleTro.Program")
                    .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                exitCode = (int)main.Invoke(null, new object[] { programArgs });
            });
            program.SetApartmentState(ApartmentState.STA);
            program.Start();

            Form window = null;
            WebView2 webView = null;
            while (webView?.CoreWebView2 == null || webView.CoreWebView2.HostObjects.Count == 0)
            {
                if (!program.IsAlive)
                {
                    Console.WriteLine("MAIN RETURNED " + exitCode);
                    return exitCode;
                }

                Thread.Sleep(100);
                window = Application.OpenForms.Cast<Form>().FirstOrDefault();
                webView = window?.Controls.OfType<WebView2>().FirstOrDefault();
            }

            foreach (string step in steps)
            {
                string result = Run(step, window, webView);
                PrintScripts(webView);
                Console.WriteLine("CALL " + step + " => " + result);
            }

            while (program.IsAlive)
            {
                PrintScripts(webView);
                Thread.Sleep(100);
            }

            PrintScripts(webView);
            Console.WriteLine("MAIN RETURNED " + exitCode);
            return exitCode;
        }

        private static string Run(string step, Form window, WebView2 webView)
        {
            if (step.StartsWith("wait:"))
            {
                string state = step.Substring(5);
                DateTime end = DateTime.Now.AddSeconds(90);
                while (Run("control.CurrentState", window, webView) != state && DateTime.Now < end)
                {
                    PrintScripts(webView);
                    Thread.Sleep(100);
                }

                return Run("control.CurrentState", window, webView);
            }

            if (step.StartsWith("sleep:"))
            {
                Thread.Sleep(int.Parse(step.Substring(6)));
                return "slept";
            }

            if (step == "close")
            {
                window.BeginInvoke((Action)window.Close);
                return "closing";
            }

            int dot = step.IndexOf('.');
            int paren = step.IndexOf('(');
            object target = webView.CoreWebView2.HostObjects[step.Substring(0, dot)];
            string member = paren < 0 ? step.Substring(dot + 1) : step.Substring(dot + 1, paren - dot - 1);
            string[] values = paren < 0 ? null : step.Substring(paren + 1, step.Length - paren - 2).Split('|');
            if (step.EndsWith("()"))
            {
                values = new string[0];
            }

            object value = window.Invoke((Func<object>)(() =>
            {
                if (values == null)
                {
                    return target.GetType().GetProperty(member).GetValue(target);
                }

                MethodInfo method = target.GetType().GetMethods().First(m => m.Name == member && m.GetParameters().Length >= values.Length);
                object[] arguments = method.GetParameters().Select((p, i) => i < values.Length
                    ? Convert.ChangeType(values[i], p.ParameterType) : p.IsOptional ? p.DefaultValue : null).ToArray();
                return method.Invoke(target, arguments);
            }));
            return Convert.ToString(value) ?? "null";
        }

        private static void PrintScripts(WebView2 webView)
        {
            IReadOnlyList<string> scripts = webView.CoreWebView2.Scripts;
            for (; s_PrintedScripts < scripts.Count; s_PrintedScripts++)
            {
                Console.WriteLine("SCRIPT " + scripts[s_PrintedScripts]);
            }
        }
    }
}
