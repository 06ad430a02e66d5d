/*
 * Dialog that passes an e-mail and password to the manager's Activate, or asks the manager for a
 * trial license. Either button closes the form with DialogResult.Retry only when the manager
 * returns true; on false the form stays open for another try. Cancel, Escape or the close box end
 * it in any other way.
 */
namespace Renrevel
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// activates a license with an e-mail and password, or gets a trial; ends with DialogResult.Retry when one was written.
    /// </summary>
    public class LicenseForm : Form
    {
        private RenrevelManager m_manager;
        private TextBox m_email = new TextBox();
        private TextBox m_password = new TextBox();

        public LicenseForm(RenrevelManager manager)
        {
            this.m_manager = manager;
            this.Text = manager.Product.Name;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(320, 110);
            this.m_password.UseSystemPasswordChar = true;

            // Controls are placed in fixed pixels inside the 320x110 client area: field rows at 12
            // and 42, and buttons at 76, placed 104 pixels apart.
            this.AddField("E-mail", this.m_email, 12);
            this.AddField("Password", this.m_password, 42);
            // AcceptButton makes Enter run Activate; CancelButton makes Escape run the Cancel
            // handler.
            this.AcceptButton = this.AddButton("Activate", 12, delegate
            {
                this.End(this.m_manager.Activate(this.m_email.Text, this.m_password.Text));
            });
            this.AddButton("Trial", 116, delegate
            {
                this.End(this.m_manager.GetTrialLicense());
            });
            this.CancelButton = this.AddButton("Cancel", 220, delegate
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            });
        }

        private void AddField(string name, TextBox box, int top)
        {
            Label label = new Label();
            label.Text = name;
            // Each label sits 3 pixels lower than its box so that the two lines of text line up.
            label.SetBounds(12, top + 3, 80, 20);
            box.SetBounds(96, top, 212, 20);
            this.Controls.Add(label);
            this.Controls.Add(box);
        }

        private Button AddButton(string text, int left, System.EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(left, 76, 88, 26);
            button.Click += click;
            this.Controls.Add(button);
            return button;
        }

        private void End(bool activated)
        {
            if (activated)
            {
                this.DialogResult = DialogResult.Retry;
                this.Close();
            }
        }
    }
}
