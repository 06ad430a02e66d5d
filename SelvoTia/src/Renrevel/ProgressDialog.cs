/*
 * A small wait box with one label that fills it and is centred. Title sets the window text and
 * Message sets the label. Without a control box it shows no close button, so the user cannot close
 * it from its frame.
 */
namespace Renrevel
{
    using System.Drawing;
    using System.Windows.Forms;

    public class ProgressDialog : Form
    {
        private Label m_label = new Label();

        public ProgressDialog()
        {
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(280, 60);
            this.m_label.Dock = DockStyle.Fill;
            this.m_label.TextAlign = ContentAlignment.MiddleCenter;
            this.Controls.Add(this.m_label);
        }

        public string Title
        {
            get { return this.Text; }
            set { this.Text = value; }
        }

        public string Message
        {
            get { return this.m_label.Text; }
            set { this.m_label.Text = value; }
        }
    }
}
