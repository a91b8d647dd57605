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
    //   object.Property=VALUE   sets it
    //   wait:STATE              waits until control.CurrentState is STATE
    //   sleep:MS                waits MS milliseconds
    //   close                   closes the main window as its X would
    //   close:TYPE              closes the open window of that type (e.g. MessageBoxForm), once it is open
    //   answer:FUNCTION=JSON    the page answers the installer's scripts that call FUNCTION with JSON
    //   async:STEP              starts STEP without waiting for it (a call that opens a modal window or box);
    //                           prints "DONE STEP => result" when it returns
    //   N:STEP                  does STEP in the Nth open window (0 is the main one), once it is open
    //   forms                   lists the open windows: type, title, modal, and the page (and its dev tools setting) or the controls' texts
    //   folder:PATH             answers the folder picker with PATH and OK, once it is open
    //   click:TEXT              clicks the window's link or button that shows TEXT (e.g. 0:click:OK in an error box)
    //   mutex:NAME              holds the named mutex, as another installer running would (Mono's are per process)
    //   script:TEXT             waits for the next script (after the one the last script: step found) that starts with TEXT
    // Prints "CALL step => result" for each step (line breaks in a result as \n) and "SCRIPT text" for each script
    // the installer runs in the page.
    public static class PageDriver
    {
        private static int s_PrintedScripts;
        private static readonly Dictionary<string, string> s_Answers = new Dictionary<string, string>();
        // held (kept from the collector) until the driver ends
        private static Mutex s_HeldMutex;
        private static int s_WaitedScripts;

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
            // the page loaded (a page calls the host objects only then), or a native window (an error box) that opened instead
            while (!Loaded(webView) && (window == null || webView != null))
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
                Console.WriteLine("CALL " + step + " => " + OneLine(result));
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

            if (step.StartsWith("async:"))
            {
                string inner = step.Substring(6);
                window.BeginInvoke((Action)(() => Console.WriteLine("DONE " + inner + " => " + OneLine(Run(inner, window, webView)))));
                return "started";
            }

            if (char.IsDigit(step[0]) && step.IndexOf(':') > 0)
            {
                int colon = step.IndexOf(':');
                int index = int.Parse(step.Substring(0, colon));
                Form other = null;
                WebView2 otherView = null;
                // the window, and its page loaded when it shows one
                for (DateTime end = DateTime.Now.AddSeconds(20); (other == null
                    || (otherView != null && !Loaded(otherView))) && DateTime.Now < end; Thread.Sleep(100))
                {
                    other = (Form)window.Invoke((Func<Form>)(() => index < Application.OpenForms.Count ? Application.OpenForms[index] : null));
                    otherView = other?.Controls.OfType<WebView2>().FirstOrDefault();
                }

                return Run(step.Substring(colon + 1), other, otherView);
            }

            if (step.StartsWith("answer:"))
            {
                int equals = step.IndexOf('=');
                lock (s_Answers)
                {
                    s_Answers[step.Substring(7, equals - 7)] = step.Substring(equals + 1);
                }

                webView.CoreWebView2.ScriptHandler = Answer;
                return "answering";
            }

            if (step == "forms")
            {
                return (string)window.Invoke((Func<string>)(() => string.Join("\n", Application.OpenForms.Cast<Form>().Select(Describe))));
            }

            if (step.StartsWith("folder:"))
            {
                string answered = "no folder picker";
                for (DateTime end = DateTime.Now.AddSeconds(20); answered == "no folder picker" && DateTime.Now < end; Thread.Sleep(100))
                {
                    answered = (string)window.Invoke((Func<string>)(() => AnswerFolderPicker(step.Substring(7))));
                }

                return answered;
            }

            if (step.StartsWith("close:"))
            {
                Form box = null;
                for (DateTime end = DateTime.Now.AddSeconds(20); box == null && DateTime.Now < end; Thread.Sleep(100))
                {
                    box = (Form)window.Invoke((Func<Form>)(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == step.Substring(6))));
                }

                box.BeginInvoke((Action)box.Close);
                return "closing " + box.Text;
            }

            if (step.StartsWith("click:"))
            {
                return (string)window.Invoke((Func<string>)(() => Click(window, step.Substring(6))));
            }

            if (step.StartsWith("script:"))
            {
                for (DateTime end = DateTime.Now.AddSeconds(90); DateTime.Now < end; Thread.Sleep(100))
                {
                    IReadOnlyList<string> scripts = webView.CoreWebView2.Scripts;
                    for (; s_WaitedScripts < scripts.Count; s_WaitedScripts++)
                    {
                        if (scripts[s_WaitedScripts].StartsWith(step.Substring(7)))
                        {
                            return scripts[s_WaitedScripts++];
                        }
                    }
                }

                return "no script " + step.Substring(7);
            }

            if (step.StartsWith("mutex:"))
            {
                s_HeldMutex = new Mutex(true, step.Substring(6), out bool createdNew);
                return createdNew ? "held" : "held by another";
            }

            if (step == "close")
            {
                window.BeginInvoke((Action)window.Close);
                return "closing";
            }

            int dot = step.IndexOf('.');
            int paren = step.IndexOf('(');
            object target = webView.CoreWebView2.HostObjects[step.Substring(0, dot)];
            int assign = step.IndexOf('=');
            if (paren < 0 && assign > 0)
            {
                PropertyInfo property = target.GetType().GetProperty(step.Substring(dot + 1, assign - dot - 1));
                window.Invoke((Action)(() => property.SetValue(target, step.Substring(assign + 1))));
                return "set";
            }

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
            bool plain = value == null || value is string || value.GetType().IsPrimitive;
            return plain ? Convert.ToString(value) ?? "null" : Newtonsoft.Json.JsonConvert.SerializeObject(value);
        }

        // Navigated: the page is there (a call made while the window is still being shown can hang Mono's Hide).
        private static bool Loaded(WebView2 view) => view?.CoreWebView2 != null && view.CoreWebView2.Source != "about:blank";

        private static string OneLine(string result) => result.Replace("\r", "").Replace("\n", "\\n");

        private static string Answer(string script)
        {
            lock (s_Answers)
            {
                return s_Answers.Where(a => script.StartsWith(a.Key + "(")).Select(a => a.Value).FirstOrDefault() ?? "null";
            }
        }

        private static string Describe(Form form)
        {
            WebView2 view = form.Controls.OfType<WebView2>().FirstOrDefault();
            string content = view != null ? view.CoreWebView2?.Source
                : string.Join(" | ", form.Controls.Cast<Control>().Where(c => c.Visible && c.Text != "").Select(c => c.Text));
            return form.GetType().Name + " \"" + form.Text + "\" modal=" + form.Modal + " " + content
                + (view != null ? " devtools=" + view.CoreWebView2?.Settings.AreDevToolsEnabled : string.Empty);
        }

        // Mono's folder picker is a form holding the dialog's tree view: choose the path on its dialog, press OK.
        private static string AnswerFolderPicker(string path)
        {
            foreach (Form form in Application.OpenForms)
            {
                Control tree = form.Visible ? form.Controls.Cast<Control>().FirstOrDefault(c => c.GetType().Name == "FolderBrowserTreeView") : null;
                if (tree != null)
                {
                    var dialog = (FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tree);
                    dialog.SelectedPath = path;
                    ((Button)typeof(FolderBrowserDialog).GetField("okButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).PerformClick();
                    return "chosen";
                }
            }

            return "no folder picker";
        }

        // A link of a link label is clicked as the user clicks it (the label's LinkClicked); a button is pressed.
        private static string Click(Form form, string text)
        {
            Control control = form.Controls.Cast<Control>().FirstOrDefault(c => c.Visible && c.Text == text);
            if (control is LinkLabel link)
            {
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links.Count > 0 ? link.Links[0] : null) });
                return "clicked";
            }

            (control as Button)?.PerformClick();
            return control == null ? "no " + text : "clicked";
        }

        private static void PrintScripts(WebView2 webView)
        {
            IReadOnlyList<string> scripts = webView?.CoreWebView2?.Scripts ?? new string[0];
            for (; s_PrintedScripts < scripts.Count; s_PrintedScripts++)
            {
                Console.WriteLine("SCRIPT " + scripts[s_PrintedScripts]);
            }
        }
    }
}
