/*
 * Either plays an animated preview inside a window whose handle is passed on the command line, or
 * starts another program from an install directory and waits for it. The directory comes from a
 * local-machine registry value, with a fixed default when the key or value is absent. Errors from
 * the launch path are shown in a message box, and the registry key is closed in every case. The
 * preview waits for its target window to appear, then redraws embedded frames until the window is
 * hidden.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace SelvoTia.Launcher
{
    public class Launcher
    {
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [STAThread]
        public static void Main(string[] args)
        {
            // Only exactly two arguments with "/p" first take the preview path; any other
            // combination is launched instead.
            if (args.Length == 2)
            {
                string mode = args[0];                
                if (mode == "/p")
                {
                    // The handle is parsed as an unsigned 32-bit number; this runs outside the
                    // try, so a bad value is not reported by a message box.
                    IntPtr hwnd = (IntPtr)(UInt32.Parse(args[1]));
                    ShowPreview(hwnd);
                    return;
                }
            }

            RegistryKey r = null;
            try
            {
                r = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Kaze to Desktop", false);
                string dir = r != null
                    ? r.GetValue("Path", @"C:\Program Files\Kaze to Desktop") as string
                    : @"C:\Program Files\Kaze to Desktop";
                string renrevel = Path.Combine(dir, "Kaze to Desktop.renrevel");                
                if( File.Exists(renrevel)) {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = renrevel;
                    psi.Arguments = String.Join(" ", args);
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    Process p = Process.Start(psi);
                    // Main stays running until the started process exits.
                    p.WaitForExit();
                }
                else {
                    MessageBox.Show("Kaze to Desktop not found. Please re-install Kaze to Desktop.", "Kaze to Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Kaze to Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (r != null)
                {
                    r.Close();
                }
            }           
        }

        private static void ShowPreview(IntPtr hwnd)
        {
            // Messages keep being pumped while visibility is polled; after 15 seconds of an
            // invisible window it returns without drawing.
            for (DateTime until = DateTime.Now + TimeSpan.FromSeconds(15); !IsWindowVisible(hwnd); Application.DoEvents())
            {
                if (until < DateTime.Now)
                {
                    return;
                }
            }

            Assembly assembly = Assembly.GetExecutingAssembly();
            Image[] images = new Image[8];
            for (int i = 0; i < images.Length; i++)
            {
                // Frames are loaded from resources numbered logoK_0 through logoK_7.
                using (Stream stream = assembly.GetManifestResourceStream(
                    string.Format("SelvoTia.Launcher.Image.logoK_{0}.png", i)))
                {
                    images[i] = Image.FromStream(stream);
                }
            }

            int currentIndex = 0;
            using (Graphics g = Graphics.FromHwnd(hwnd))
            {
                while (IsWindowVisible(hwnd))
                {
                    Application.DoEvents();
                    // The modulo loops the eight frames; at 62 ms each, one full cycle takes about
                    // 496 ms.
                    g.DrawImage(images[currentIndex % images.Length], 0, 0);
                    currentIndex++;
                    Thread.Sleep(62);
                }
            }

            foreach(Image img in images) {
                img.Dispose();
            }
        }
    }
}
