using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SelvoTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// what the tests share: the program's folder, the vendor server's stand-in, windows and processes.
    /// </summary>
    public static class Programs
    {
        public static readonly string Product =
            ((AssemblyProductAttribute) Attribute.GetCustomAttribute(
                typeof(EntryPoint).Assembly, typeof(AssemblyProductAttribute))).Product;

        private static readonly string Release = Path.Combine(Path.GetTempPath(), "selvotia-release");

        private static bool s_vendorStarted;

        /// <summary>
        /// points EntryPoint.AppDirPath (the test host's folder otherwise) at a new folder.
        /// </summary>
        public static string NewAppDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "selvotia-app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            typeof(EntryPoint).GetField("AppDirPath", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, dir);
            return dir;
        }

        /// <summary>
        /// the vendor server's stand-in on the port that App.config names, serving Release: version 2.0.1 and SelvoTia.bin.
        /// </summary>
        public static void StartVendor()
        {
            if (s_vendorStarted) {
                return;
            }
            Directory.CreateDirectory(Release);
            File.WriteAllText(Path.Combine(Release, "version"), "2.0.1");
            File.WriteAllText(Path.Combine(Release, "SelvoTia.bin"), "scene data");
            new Thread(() => VendorServer.Program.Main(new string[] { "18765", Release })) { IsBackground = true }.Start();
            for (int i = 0; i < 50 && !s_vendorStarted; i++) {
                try {
                    new TcpClient("127.0.0.1", 18765).Close();
                    s_vendorStarted = true;
                } catch (SocketException) {
                    Thread.Sleep(100);
                }
            }
        }

        public static Form NewWindow(string title, Color color)
        {
            Form form = new Form();
            form.Text = title;
            form.BackColor = color;
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = new Rectangle(100, 120, 240, 160);
            return form;
        }

        public static Form ShowWindow(string title, Color color)
        {
            Form form = NewWindow(title, color);
            form.Show();
            Wait(500);
            return form;
        }

        public static void Wait(int milliseconds)
        {
            for (DateTime until = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < until; Thread.Sleep(20)) {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// the build's executables beside the tests (not their shadow copies).
        /// </summary>
        public static string Exe(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        /// <summary>
        /// starts an executable of the build under Mono, its output read into output.
        /// </summary>
        public static Process Start(string exe, string args, StringBuilder output)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe(exe) + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            p.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            p.BeginOutputReadLine();
            return p;
        }

        /// <summary>
        /// closes each form that opens while action runs; returns their titles, and a message box's text.
        /// </summary>
        public static string CloseForms(Action action)
        {
            ArrayList before = new ArrayList(Application.OpenForms);
            StringBuilder shown = new StringBuilder();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 500;
            timer.Tick += delegate {
                foreach (Form f in new ArrayList(Application.OpenForms)) {
                    if (!before.Contains(f) && f.Visible) {
                        // Mono's message box keeps its text in this field.
                        FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        shown.AppendLine(f.GetType().Name + ": " + f.Text + ": " + (text == null ? "" : text.GetValue(f)));
                        f.Close();
                    }
                }
            };
            timer.Start();
            try {
                action();
            } finally {
                timer.Dispose();
            }
            return shown.ToString();
        }
    }
}
