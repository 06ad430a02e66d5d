/*
 * Runs the launcher both as a Mono process and in-process. The launcher finds the screensaver
 * through the Path value under the product's key in HKLM SOFTWARE. The first test copies
 * SelvoTia.exe beside the tests as the product-named .renrevel file, so /i prints the rundll32
 * install line. It then points Path at an empty folder and expects a not-found message. The second
 * test hands a host window's handle to /p, checks a screen pixel for the preview's drawing, and
 * expects the process to exit once the host is hidden.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using SelvoTia.Launcher;
using Xunit;

namespace Tests
{
    public class LauncherTests
    {
        private static void SetInstallPath(string dir)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\" + Programs.Product)) {
                key.SetValue("Path", dir);
            }
        }

        [Fact]
        public void LauncherForwardsToTheInstalledScreensaver()
        {
            // the installer's part: the screensaver file and what it needs, in one folder.
            File.Copy(Programs.Exe("SelvoTia.exe"), Programs.Exe(Programs.Product + ".renrevel"), true);
            SetInstallPath(Programs.Exe(""));
            StringBuilder output = new StringBuilder();
            Process p = Programs.Start("SelvoTiaLauncher.exe", "/i", output);
            Assert.True(p.WaitForExit(30000));
            // The timed wait can return before redirected asynchronous output has all arrived. The
            // untimed call waits for it, so the output is complete before it is searched.
            p.WaitForExit();
            Assert.Contains("rundll32: desk.cpl,InstallScreenSaver " + Programs.Product + ".renrevel", output.ToString());

            string empty = Path.Combine(Path.GetTempPath(), "selvotia-empty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(empty);
            SetInstallPath(empty);
            // Main runs in-process here, so CloseForms can dismiss its message box and return the
            // box's text.
            string shown = Programs.CloseForms(() => Launcher.Main(new string[] { "/s" }));
            Assert.Contains(Programs.Product + " not found. Please re-install", shown);
        }

        [Fact]
        public void PreviewDrawsIntoTheHostWindowUntilItIsHidden()
        {
            using (Form host = Programs.NewWindow("preview host", Color.Black)) {
                // the host's window exists, but shows only after the launcher has started.
                Process p = Programs.Start("SelvoTiaLauncher.exe", "/p " + host.Handle, new StringBuilder());
                Programs.Wait(1000);
                host.Show();
                Programs.Wait(3000);
                using (Bitmap shot = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(shot)) {
                    g.CopyFromScreen(host.PointToScreen(new Point(20, 20)), Point.Empty, shot.Size);
                    // At client point (20,20) the preview's colour #c8dcf0 must have replaced the
                    // host's black.
                    Assert.Equal(ColorTranslator.FromHtml("#c8dcf0").ToArgb(), shot.GetPixel(0, 0).ToArgb());
                }
                Assert.False(p.HasExited);
                host.Hide();
                Programs.Wait(500);
                // Hiding the host is what ends the preview process; the process must still be
                // running until then.
                Assert.True(p.WaitForExit(10000));
            }
        }
    }
}
