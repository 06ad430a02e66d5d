/*
 * Builds a fixed-size license dialog in its constructor, laid out with absolute pixel bounds,
 * whose one button sets the result and closes the form.
 */
namespace Renrevel
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// says that the license has expired; its one button ends it with DialogResult.Yes, to enter a new license.
    /// </summary>
    public class AlertForm : Form
    {
        public AlertForm()
        {
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(300, 90);

            Label label = new Label();
            label.Text = "Your license has expired.";
            label.SetBounds(12, 12, 276, 30);
            this.Controls.Add(label);

            Button renew = new Button();
            renew.Text = "Enter a new license";
            // The button's right edge, 138 + 150 = 288, lines up with the label's, 12 + 276 = 288,
            // leaving a 12-pixel margin in the 300-wide client area.
            renew.SetBounds(138, 52, 150, 26);
            renew.Click += delegate
            {
                // Closing the form any other way gives ShowDialog a result other than Yes.
                this.DialogResult = DialogResult.Yes;
                this.Close();
            };
            this.Controls.Add(renew);
            // Pressing Enter runs the same click handler.
            this.AcceptButton = renew;
        }
    }
}
