/*
 * Full-screen, topmost, borderless form that covers the whole virtual screen when there are
 * several monitors, and the primary screen otherwise. On load it captures the desktop into a temp
 * folder, passes the written XML to the scene, then hides the progress dialog and the cursor. A
 * key, a click or a mouse movement past a small distance sets Abort and closes the form, and
 * closing removes the captured files.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Renrevel;
using Scene;

namespace SelvoTia
{
    /// <summary>
    /// the screensaver's window: captures the desktop and plays it as a scene.
    /// </summary>
    public class MainForm : Form
    {
        // how far the mouse may move before the screensaver ends.
        private const int MOUSE_MOVE_LIMIT = 4;

        private RenrevelManager m_manager;
        private SelvoTia m_selvoTia;
        private SceneControl m_scene;
        private Point? m_mouse;

        public MainForm(RenrevelManager manager)
        {
            m_manager = manager;
            m_selvoTia = new SelvoTia(Path.Combine(Path.GetTempPath(), "SelvoTia"));

            Text = manager.Product.Name;
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // VirtualScreen can start at negative coordinates when a monitor sits left of or above
            // the primary one.
            Bounds = m_selvoTia.MultiMonitor ? SystemInformation.VirtualScreen : Screen.PrimaryScreen.Bounds;

            m_scene = new SceneControl();
            m_scene.Dock = DockStyle.Fill;
            m_scene.KeyDown += delegate { Stop(); };
            m_scene.MouseDown += delegate { Stop(); };
            m_scene.MouseMove += OnSceneMouseMove;
            Controls.Add(m_scene);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            m_manager.ProgressDialog.Message = "capturing the desktop.";
            // DoEvents lets the progress message paint before Snap keeps the UI thread busy.
            Application.DoEvents();
            m_selvoTia.Snap();
            m_scene.Play(m_selvoTia.WriteXml());
            m_manager.ProgressDialog.Hide();
            Cursor.Hide();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            m_scene.Focus();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            m_selvoTia.RemoveData();
            m_selvoTia.Dispose();
        }

        private void OnSceneMouseMove(object sender, MouseEventArgs e)
        {
            // The first move only records a reference point, so a move event that arrives while
            // the cursor is still does not end the screensaver at once.
            if (m_mouse == null) {
                m_mouse = e.Location;
            } else if (MOUSE_MOVE_LIMIT < Math.Abs(e.X - m_mouse.Value.X) + Math.Abs(e.Y - m_mouse.Value.Y)) {
                Stop();
            }
        }

        private void Stop()
        {
            m_selvoTia.Abort = true;
            Close();
        }
    }
}
