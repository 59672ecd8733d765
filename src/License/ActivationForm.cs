/*
 * Modal licence dialog: Activate sends the trimmed key to LicenseManager.Activate, shows the
 * returned message, and closes the form with OK only when activation succeeded; otherwise the form
 * stays open for another try. Cancel or Escape closes it with Cancel.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.UI;

namespace Sellario.License
{
    public class ActivationForm : Form
    {
        private readonly TextBox txtKey;

        public ActivationForm()
        {
            Text = "Sellario – License Activation";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(380, 110);
            MaximizeBox = false;
            MinimizeBox = false;

            Label lblKey = new Label { Text = "License key:", Left = 12, Top = 12, AutoSize = true };
            txtKey = new TextBox { Left = 12, Top = 34, Width = 356 };

            Button btnActivate = new Button { Text = "Activate", Left = 206, Top = 72, Width = 75 };
            Button btnCancel = new Button { Text = "Cancel", Left = 293, Top = 72, Width = 75, DialogResult = DialogResult.Cancel };

            btnActivate.Click += (s, e) =>
            {
                bool activated = LicenseManager.Activate(txtKey.Text.Trim(), out string msg);
                TaskDialog.Show("License", msg);
                // Setting DialogResult on a modally shown form closes it; the Activate button has
                // no DialogResult of its own, so Enter runs this handler instead of closing the
                // form.
                if (activated)
                    DialogResult = DialogResult.OK;
            };

            Controls.Add(lblKey);
            Controls.Add(txtKey);
            Controls.Add(btnActivate);
            Controls.Add(btnCancel);

            AcceptButton = btnActivate;
            CancelButton = btnCancel;
        }
    }
}
