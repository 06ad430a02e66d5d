/*
 * Runs the screensaver's main form in-process and its executable as a Mono process. The first test
 * shows a window, builds MainForm and, once it is shown, reads the captured objects.xml from the
 * temp SelvoTia folder. It also looks for a SceneControl among the form's controls and sends a key
 * through xdotool, which ends Application.Run; the folder must be gone afterwards. The second test
 * checks that /i prints the rundll32 install line and that /p exits with code 0.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Renrevel;
using Scene;
using SelvoTia;
using Xunit;

namespace Tests
{
    public class ScreensaverTests
    {
        [Fact]
        public void MainFormShowsTheCapturedDesktopUntilAKey()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SelvoTia");
            string xml = null;
            bool hasScene = false;
            using (Programs.ShowWindow("behind the licence", Color.Navy)) {
                MainForm form = new MainForm(new RenrevelManager(new RenrevelProduct("SelvoTia test", "selvotia")));
                form.Shown += delegate {
                    // The XML has to be read while the form is up, because the capture folder no
                    // longer exists after it closes.
                    xml = File.ReadAllText(Path.Combine(dir, "objects.xml"));
                    foreach (Control c in form.Controls) {
                        hasScene |= c is SceneControl;
                    }
                    // a real key, through the X server.
                    Process.Start("xdotool", "key a");
                };
                Application.Run(form);
            }
            Assert.Contains("displayName=\"behind the licence\"", xml);
            Assert.True(hasScene);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void InstallHandsTheFileToTheSystemsInstallerAndPreviewReturns()
        {
            string exe = "SelvoTia.exe";
            StringBuilder output = new StringBuilder();
            Process p = Programs.Start(exe, "/i", output);
            Assert.True(p.WaitForExit(30000));
            // The untimed wait lets the asynchronous output finish arriving before it is searched.
            p.WaitForExit();
            Assert.Contains("rundll32: desk.cpl,InstallScreenSaver " + Programs.Product + ".renrevel", output.ToString());

            // The same output builder is reused; for /p only the exit code is checked.
            p = Programs.Start(exe, "/p", output);
            Assert.True(p.WaitForExit(30000));
            Assert.Equal(0, p.ExitCode);
        }
    }
}
